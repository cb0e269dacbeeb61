/*
 * Defines the records that carry a brief and an optional image to the model, and turns a base64
 * image data URL into a MIME type and a payload.
 */
using System.IO;

namespace FenneVel.Agent;

/// <summary>向模型传入的一张静态图像。</summary>
public sealed record AgentPromptImage(string MimeType, string Data)
{
    public static AgentPromptImage FromDataUrl(string value)
    {
        var comma = value.IndexOf(',');
        if (!value.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0 || !value[..comma].EndsWith(";base64", StringComparison.Ordinal))
            throw new InvalidDataException("前台截图编码无效。");
        // The MIME type runs from just after "data:" to the first semicolon, so
        // "data:image/png;base64,AAA" gives "image/png" and "AAA".
        return new(value[5..value.IndexOf(';')], value[(comma + 1)..]);
    }
}

/// <summary>每轮自动附带的语音简报。</summary>
public sealed record AgentSpeechBrief(string Text, AgentPromptImage Image = null);
