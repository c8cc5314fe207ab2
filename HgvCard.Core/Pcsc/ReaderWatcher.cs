/*
 * Watches the readers on its own thread: Changed fires with the slots when a reader or a card
 * comes or goes, CardInserted with the reader's name when a card goes in after the first look.
 */
namespace HgvCard.Core.Pcsc;

public sealed class ReaderWatcher : IDisposable
{
    volatile bool disposed;

    public event Action<IReadOnlyList<ReaderSlot>>? Changed;
    public event Action<string>? CardInserted;

    /// <summary>The slots seen last.</summary>
    public IReadOnlyList<ReaderSlot> Slots { get; private set; } = Array.Empty<ReaderSlot>();

    public void Start() => new Thread(Watch) { IsBackground = true, Name = "Card readers" }.Start();

    void Watch()
    {
        for (bool first = true; !disposed; first = false)
        {
            var slots = CardReaders.List();
            var before = Slots;
            if (first || !slots.Select(s => (s.Name, s.HasCard)).SequenceEqual(before.Select(s => (s.Name, s.HasCard))))
            {
                Slots = slots;
                Changed?.Invoke(slots);
                foreach (var slot in slots)
                    if (!first && slot.HasCard && !before.Any(b => b.Name == slot.Name && b.HasCard))
                        CardInserted?.Invoke(slot.Name);
            }
            Thread.Sleep(500);
        }
    }

    public void Dispose() => disposed = true;
}
