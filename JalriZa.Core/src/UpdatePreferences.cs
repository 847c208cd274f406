/*
 * Holds the update channel, which defaults to beta and accepts only beta or stable, plus records
 * describing update packages and data schema versions.
 */
namespace JalriZa.Core;

public record UpdatePreferences(string Channel="beta")
{
    public void Validate()
    {
        if(Channel is not("beta"or"stable"))throw new InvalidDataException("更新通道無效。");
    }
}

public record UpdatePackage(string Kind,string Url,long Bytes,string Sha256);

public record UpdateDataSchema(int MinimumReadable,int Written);
