/*
 * Wraps a trimmed, non-blank machine code string; the constructor rejects blank input.
 */
namespace Reporting.Models;

/// <summary>
/// 机器码——本机硬件指纹的友好形式（绑定授权用）。
/// </summary>
public readonly record struct MachineCode
{
    /// <summary>
    /// 机器码字符串。
    /// </summary>
    public string Value { get; }
    public MachineCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("机器码不能为空", nameof(value));
        Value = value.Trim();
    }

    /// <summary>
    /// 指示是否为空。
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
    public override string ToString() => Value;
    /// <summary>
    /// Empty is the placeholder "N/A", so its IsEmpty is false; only default(MachineCode), whose
    /// Value is null, reports empty.
    /// </summary>
    public static MachineCode Empty => new("N/A");
}
