/*
 * Holds one header's name and value, both starting empty, plus a Sensitive flag.
 */
namespace Fiddler.Scripting.Contracts
{
    public sealed class ScriptHeader
    {
        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public bool Sensitive { get; set; }
    }
}
