/*
 * Defines plain data types for a command request, its result, readiness flags, a telemetry event
 * and a set of string error codes. Only the result type has logic: three static factories that fix
 * how the Handled and Success flags are paired and which fields are filled. None of the types
 * share state or require calls in a particular order.
 */
using System;
using System.Collections.Generic;

namespace Fiddler.QuickExec.Contracts
{
    public class QuickExecCommandRequest
    {
        public string Command { get; set; }
        /// <summary>
        /// Args defaults to an empty array, so a request built without arguments has zero-length
        /// Args rather than null, unless a caller assigns null.
        /// </summary>
        public string[] Args { get; set; } = Array.Empty<string>();
        public bool SignInWaitExpired { get; set; }
        public QuickExecTelemetryEvent TelemetryOnly { get; set; }
    }

    public class QuickExecCommandResult
    {
        /// <summary>
        /// The factories set Handled and Success together: Ok gives true/true, Fail gives
        /// true/false and Unhandled gives false/false, so none of them yields Handled false with
        /// Success true.
        /// </summary>
        public bool Handled { get; set; }
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string RemediationText { get; set; }
        public string RemediationUrl { get; set; }
        public Dictionary<string, string> Data { get; set; }

        /// <summary>
        /// Both parameters are optional, so Ok() leaves Message and Data null; ErrorCode and both
        /// remediation fields are never set here.
        /// </summary>
        public static QuickExecCommandResult Ok(string message = null, Dictionary<string, string> data = null)
        {
            return new QuickExecCommandResult
            {
                Handled = true,
                Success = true,
                Message = message,
                Data = data
            };
        }

        /// <summary>
        /// Data and the remediation fields stay null; to add remediation text, set those properties
        /// on the returned object.
        /// </summary>
        public static QuickExecCommandResult Fail(string errorCode, string message)
        {
            return new QuickExecCommandResult
            {
                Handled = true,
                Success = false,
                ErrorCode = errorCode,
                Message = message
            };
        }

        /// <summary>
        /// Null arguments fall back to defaults: Unhandled() yields ErrorCode "unknown_command" and
        /// the default message, while Unhandled("policy_blocked") keeps that code and still gets
        /// the default message.
        /// </summary>
        public static QuickExecCommandResult Unhandled(string errorCode = null, string message = null)
        {
            return new QuickExecCommandResult
            {
                Handled = false,
                Success = false,
                ErrorCode = errorCode ?? QuickExecErrorCodes.UnknownCommand,
                Message = message ?? "No built-in command or active script handled this command."
            };
        }
    }

    public class QuickExecReadiness
    {
        public bool UserSignedIn { get; set; }
        public bool ProxyEnabled { get; set; }
        public bool ScriptingEnabled { get; set; }
    }

    public class QuickExecTelemetryEvent
    {
        public string CommandName { get; set; }
        public string Outcome { get; set; }
        public string ErrorCode { get; set; }
    }

    /// <summary>
    /// These are plain string constants meant to go in ErrorCode, as Unhandled does with
    /// UnknownCommand.
    /// </summary>
    public static class QuickExecErrorCodes
    {
        public const string UnknownCommand = "unknown_command";
        public const string InvalidArguments = "invalid_arguments";
        public const string NotReady = "not_ready";
        public const string SignInRequired = "sign_in_required";
        public const string LicenseRequired = "license_required";
        public const string ScriptUnavailable = "script_unavailable";
        public const string PolicyBlocked = "policy_blocked";
        public const string ProxyUnavailable = "proxy_unavailable";
        public const string OperationFailed = "operation_failed";
        public const string OperationInProgress = "operation_in_progress";
    }
}
