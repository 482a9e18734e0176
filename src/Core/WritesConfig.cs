/*
 * Settings holder with a single Enabled flag for memory writes, true by default.
 */
namespace BaseTemplate.Core;

public sealed class WritesConfig
{
    /// <summary>Разрешить запись в память (false = только чтение).</summary>
    public bool Enabled { get; set; } = true;
}
