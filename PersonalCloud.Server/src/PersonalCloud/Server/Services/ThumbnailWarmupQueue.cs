using System.Threading.Channels;

namespace PersonalCloud.Server.Services;

public sealed record ThumbnailWarmupItem(string FullPath, int Retries = 0);

/// <summary>
/// Paths of newly stored images whose thumbnails are made outside the request; a consumer reads
/// them from Reader. When the queue is full, new items are dropped rather than blocking uploads.
/// </summary>
public sealed class ThumbnailWarmupQueue
{
    private readonly Channel<ThumbnailWarmupItem> _channel = Channel.CreateBounded<ThumbnailWarmupItem>(
        new BoundedChannelOptions(1000) { FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true });

    public ChannelReader<ThumbnailWarmupItem> Reader => _channel.Reader;

    public void Queue(ThumbnailWarmupItem item) => _channel.Writer.TryWrite(item);
}
