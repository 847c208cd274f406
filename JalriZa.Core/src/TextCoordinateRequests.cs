/*
 * Adds a validated coordinate context to worker requests and encodes its version as an operation
 * suffix. NormalizeCoordinates strips that suffix again and requires it to agree with the attached
 * context.
 */
namespace JalriZa.Core;

public static class TextCoordinateRequests
{
    static readonly string[]Operations=["info","text","text-units","analyze"];
    /// <summary>
    /// Legacy has no entry, so its lookup returns null and the operation name stays unchanged.
    /// </summary>
    static readonly Dictionary<TextExtractionVersion,string>Suffixes=new()
    {
        [TextExtractionVersion.WordControlsV1]="-word-coordinates-v1",
        [TextExtractionVersion.PowerPointFieldsV1]="-powerpoint-fields-v1"
    };

    public static WorkerRequest WithCoordinates(this WorkerRequest request,Job?job)
    {
        return request.WithTextCoordinates(TextCoordinateContext.For(job));
    }

    public static WorkerRequest WithTextCoordinates(this WorkerRequest request,TextCoordinateContext?context)
    {
        if(context==null)return request;
        context.Validate(request.Source);
        if(!Operations.Contains(request.Operation))throw new InvalidOperationException("此工作不接受文字座標要求。");
        return request with{TextCoordinates=context,
            Operation=request.Operation+Suffixes.GetValueOrDefault(context.Version)};
    }

    public static WorkerRequest NormalizeCoordinates(this WorkerRequest request)
    {
        // For example, "text-word-coordinates-v1" becomes "text", but only if the attached
        // context's version is WordControlsV1. A request without a suffix still has any context it
        // carries validated.
        var suffix=Suffixes.FirstOrDefault(pair=>request.Operation.EndsWith(pair.Value,StringComparison.Ordinal));
        var changed=suffix.Value!=null;
        var operation=changed?request.Operation[..^suffix.Value.Length]:request.Operation;
        if(changed&&(!Operations.Contains(operation)||request.TextCoordinates?.Version!=suffix.Key))
            throw new InvalidDataException("新版文字處理缺少來源座標，未使用舊位置。");
        request.TextCoordinates?.Validate(request.Source);
        return changed?request with{Operation=operation}:request;
    }
}
