/*
 * Reference-counts the placed instances of one placeholder. It raises NoInstancesLeft when the
 * count reaches zero while unpinned, or when the placeholder is unpinned with no instances left.
 * Pinning holds the placeholder back from that event, and the count itself is changed with
 * Interlocked.
 */
using Eltador.RendererApi.DataModel;

namespace Eltador.ViewModels.RendererAssetLibrary;

public class PlaceholderModel
{
    public uint Id { get; private set; }
    public PlaceholderData Data { get; private set; }
    private int _instanceCount;
    public int InstanceCount => _instanceCount;
    public void IncrementInstanceCount() => Interlocked.Increment(ref _instanceCount);
    public void DecrementInstanceCount()
    {
        // Decrementing from zero throws instead of letting the count go negative.
        if (_instanceCount == 0)
            throw new InvalidOperationException();
        if (Interlocked.Decrement(ref _instanceCount) == 0 && !IsPinned)
            NoInstancesLeft?.Invoke(this, EventArgs.Empty);
    }

    public bool IsPinned { get; private set; }

    public void Pin() => IsPinned = true;
    public void Unpin()
    {
        if (!IsPinned) return;
        IsPinned = false;
        if (_instanceCount == 0)
            NoInstancesLeft?.Invoke(this, EventArgs.Empty);
    }
    public event EventHandler NoInstancesLeft;
    public PlaceholderModel(uint modelId, PlaceholderData data)
    {
        Id = modelId;
        Data = data;
    }
}
