namespace JalriZa.App;

internal sealed partial class SystemReadingSpeech
{
    // Cancels the synthesis in progress and releases the player, its source and the stream; each
    // release is attempted even when an earlier one fails.
    public void Stop()
    {
        pending?.Cancel();
        pending = null;
        var media = player; player = null;
        if (media is not null) { Cleanup(media.Pause); Cleanup(media.Dispose); }
        var current = source; source = null;
        if (current is not null) Cleanup(current.Dispose);
        var output = stream; stream = null;
        if (output is not null) Cleanup(output.Dispose);
    }
}
