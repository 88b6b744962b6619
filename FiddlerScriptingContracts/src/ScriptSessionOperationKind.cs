/*
 * Names the operations a script can ask to apply to one session.
 */
namespace Fiddler.Scripting.Contracts;

public enum ScriptSessionOperationKind
{
    Refresh,
    AbortSession,
    CreateResponse,
    IgnoreSession,
    AssignResponse,
    SaveMetadata,
    LoadResponseFromFile
}
