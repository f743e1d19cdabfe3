using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ZenveVia.Common.Tools.Logging;

namespace Installer;

/// <summary>
/// Configuration that a per-customer installer carries appended to its own file.
/// </summary>
[DataContract]
public class EmbeddedTokens
{
    [DataMember] public string? ApiKey      { get; set; }
    [DataMember] public string? PolicyId    { get; set; }
    [DataMember] public string? CustomerId  { get; set; }
    [DataMember] public string? JwtPayload  { get; set; }
    [DataMember] public string? ConfigJson  { get; set; }
}

/// <summary>
/// Reads the tokens appended to the end of a file: the ASCII marker, then a UTF-8 JSON object.
/// </summary>
public class EmbeddedContentResolver
{
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes("BRINEFEN-TOKENS");

    private readonly ICustomLogger logger;

    public EmbeddedContentResolver(ICustomLogger logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Reads what follows the last marker in the file. False when there is no marker or the payload
    /// can't be read; tokens are then all null.
    /// </summary>
    public bool TryGetEmbeddedTokens(string filePath, out EmbeddedTokens tokens)
    {
        tokens = new EmbeddedTokens();

        var content = File.ReadAllBytes(filePath);
        var start   = LastIndexOfMarker(content);

        if (start < 0)
        {
            return false;
        }

        try
        {
            using (var payload = new MemoryStream(content, start + Marker.Length, content.Length - start - Marker.Length))
            {
                tokens = (EmbeddedTokens)new DataContractJsonSerializer(typeof(EmbeddedTokens)).ReadObject(payload);
            }

            return true;
        }
        catch (Exception ex)
        {
            logger.Error(ex, $"Failed to read the tokens embedded in '{filePath}'");
            return false;
        }
    }

    private static int LastIndexOfMarker(byte[] content)
    {
        for (var i = content.Length - Marker.Length; i >= 0; i--)
        {
            var j = 0;
            while (j < Marker.Length && content[i + j] == Marker[j])
            {
                j++;
            }

            if (j == Marker.Length)
            {
                return i;
            }
        }

        return -1;
    }
}
