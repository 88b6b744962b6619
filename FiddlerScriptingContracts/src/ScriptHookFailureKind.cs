/*
 * Lists failure kinds for script hooks; None is the only member.
 */
namespace Fiddler.Scripting.Contracts;

public enum ScriptHookFailureKind
{
	None
}
