/*
 * Result and value types exchanged with a script worker: command results, completions,
 * diagnostics, and a hook result that bundles them with session, WebSocket and certificate
 * outcomes. ScriptTagValue turns null, a whitelist of primitive types and their arrays, or a
 * ScriptTagGraph into a type tag plus JsonElement. It restores them only after size checks.
 * ScriptTagGraph models an object graph as indexed nodes whose members hold either a node
 * reference or a tagged value.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Fiddler.Scripting.Contracts;

public sealed class ScriptCommandResult
{
	/// <summary>
	/// Defaults to true, so a result counts as handled unless its producer clears it.
	/// </summary>
	public bool Handled { get; set; } = true;

	public bool Success { get; set; }

	public string? ErrorCode { get; set; }

	public string? Message { get; set; }

	public string? RemediationText { get; set; }

	public string? RemediationUrl { get; set; }

	public Dictionary<string, string>? Data { get; set; }
}

public sealed class ScriptWorkerCompletion
{
	public string Label { get; set; } = string.Empty;

	public string Kind { get; set; } = string.Empty;

	public string Detail { get; set; } = string.Empty;

	public string Documentation { get; set; } = string.Empty;
}

public sealed class ScriptWorkerDiagnostic
{
	public string Severity { get; set; } = "Error";

	public string Message { get; set; } = string.Empty;

	public int Line { get; set; }

	public int Column { get; set; }
}

public sealed class ScriptHookResult
{
	public bool Success { get; set; }

	public string? Error { get; set; }

	public ScriptHookFailureKind FailureKind { get; set; }

	public string[] DefinedHooks { get; set; } = Array.Empty<string>();

	public ScriptWorkerDiagnostic[] Diagnostics { get; set; } = Array.Empty<ScriptWorkerDiagnostic>();

	public ScriptWorkerCompletion[] Completions { get; set; } = Array.Empty<ScriptWorkerCompletion>();

	public bool SessionChangesAtBoundary { get; set; }

	public bool WebSocketChangesAtBoundary { get; set; }

	public ScriptWebSocketSnapshot? WebSocket { get; set; }

	public Guid? PreparedScriptId { get; set; }

	public ScriptWorkerCompletion? Hover { get; set; }

	public ScriptSessionSnapshot? Session { get; set; }

	public int? CertificateValidity { get; set; }

	public ScriptCommandResult? CommandResult { get; set; }
}

public sealed class ScriptTagGraph
{
	/// <summary>
	/// Tag written for graph values; ValidateValue rejects it inside a graph, so graphs cannot
	/// nest.
	/// </summary>
	internal const string WireType = "script-graph";

	public Guid GenerationId { get; set; }

	public Node[] Nodes { get; set; } = Array.Empty<Node>();

	public int Root { get; set; }

	/// <summary>
	/// Runs two passes. First, each node must be either a leaf with an empty TypeName, no members
	/// and an array Value, or an object with a TypeName whose members each hold exactly one of an
	/// in-range Reference or a non-array Value. Nodes, members and array items share the
	/// MaxElements budget, and names, keys and JSON text share MaxCharacters. Second, a
	/// breadth-first walk from Root must reach every node; cycles pass because visited indices are
	/// skipped.
	/// </summary>
	internal bool IsValid()
	{
		if (Nodes is null || Nodes.Length == 0 || Nodes.Length > ScriptTagValue.MaxElements || Root < 0 || Root >= Nodes.Length)
			return false;
		int elements = Nodes.Length;
		long characters = 0;
		foreach (var node in Nodes)
		{
			if (node is null || node.Members is null || node.TypeName is null)
				return false;
			characters += node.TypeName.Length;
			if (characters > ScriptTagValue.MaxCharacters)
				return false;
			if (node.Value is not null)
			{
				if (node.TypeName.Length != 0 || node.Members.Count != 0 || !ValidateValue(node.Value, true, ref elements, ref characters))
					return false;
			}
			else
			{
				// The check is written as a subtraction so that the sum cannot overflow: with 3
				// nodes, elements starts at 3, so a node with 1022 members exceeds 1021 and fails.
				if (node.TypeName.Length == 0 || node.Members.Count > ScriptTagValue.MaxElements - elements)
					return false;
				elements += node.Members.Count;
				foreach (var member in node.Members)
				{
					characters += member.Key.Length;
					var property = member.Value;
					if (member.Key.Length == 0 || characters > ScriptTagValue.MaxCharacters || property is null || property.Reference.HasValue == (property.Value is not null))
						return false;
					if (property.Reference.HasValue ? (property.Reference.Value < 0 || property.Reference.Value >= Nodes.Length) : !ValidateValue(property.Value!, false, ref elements, ref characters))
						return false;
				}
			}
		}
		var visited = new HashSet<int>();
		var pending = new Queue<int>();
		pending.Enqueue(Root);
		while (pending.Count != 0)
		{
			var index = pending.Dequeue();
			if (!visited.Add(index))
				continue;
			foreach (var member in Nodes[index].Members.Values)
				if (member.Reference.HasValue)
					pending.Enqueue(member.Reference.Value);
		}
		return visited.Count == Nodes.Length;
	}

	/// <summary>
	/// Charges the tag and raw JSON length to the character budget, restores the value through
	/// TryRestore, and requires an array exactly when array is true, charging its length to the
	/// element budget.
	/// </summary>
	private static bool ValidateValue(ScriptTagValue value, bool array, ref int elements, ref long characters)
	{
		if (value.Type == WireType || value.Value.ValueKind == JsonValueKind.Undefined)
			return false;
		characters += (value.Type?.Length ?? 0) + value.Value.GetRawText().Length;
		if (characters > ScriptTagValue.MaxCharacters || !value.TryRestore(out var restored) || restored is Array != array)
			return false;
		if (restored is Array items)
			elements += items.Length;
		return elements <= ScriptTagValue.MaxElements;
	}

	public sealed class Node
	{
		public string TypeName { get; set; } = string.Empty;

		public ScriptTagValue? Value { get; set; }

		public Dictionary<string, Member> Members { get; set; } = new(StringComparer.Ordinal);
	}

	public sealed class Member
	{
		public int? Reference { get; set; }

		public ScriptTagValue? Value { get; set; }
	}
}

public sealed class ScriptTagValue
{
	public const int MaxElements = 1024;
	public const int MaxCharacters = 64 * 1024;
	/// <summary>
	/// Maps full names ordinally to fifteen primitive-like types and their array types, giving
	/// thirty entries.
	/// </summary>
	private static readonly Dictionary<string, Type> Types = CreateTypes();

	private static Dictionary<string, Type> CreateTypes()
	{
		var types = new Dictionary<string, Type>(StringComparer.Ordinal);
		foreach (var type in new[] { typeof(bool), typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal), typeof(char), typeof(string), typeof(Guid) })
		{
			types.Add(type.FullName!, type);
			var array = type.MakeArrayType();
			types.Add(array.FullName!, array);
		}
		return types;
	}

	public string Type { get; set; } = string.Empty;

	public JsonElement Value { get; set; }

	/// <summary>
	/// Null becomes the tag null with a JSON null. Any other value must be a graph that passes
	/// IsValid, or an instance whose exact type is in Types and which passes WithinLimits. A
	/// different type with the same full name fails. Its JSON must also fit MaxCharacters.
	/// JsonException and ArgumentException yield false.
	/// </summary>
	public static bool TryCapture(object? value, out ScriptTagValue? captured)
	{
		captured = null;
		if (value is null)
		{
			captured = new() { Type = "null", Value = JsonSerializer.SerializeToElement(value) };
			return true;
		}
		var type = value.GetType();
		if (value is ScriptTagGraph graph ? !graph.IsValid() : type.FullName is null || !Types.TryGetValue(type.FullName, out var known) || type != known || !WithinLimits(value))
			return false;
		try
		{
			var element = JsonSerializer.SerializeToElement(value, type);
			if (element.GetRawText().Length > MaxCharacters)
				return false;
			captured = new() { Type = value is ScriptTagGraph ? ScriptTagGraph.WireType : type.FullName!, Value = element };
			return true;
		}
		catch (JsonException) { }
		catch (ArgumentException) { }
		return false;
	}

	/// <summary>
	/// Reverses TryCapture. The null tag needs a JSON null, the graph tag must deserialize to a
	/// graph that passes IsValid, and any other tag must be in Types. Undefined or null JSON,
	/// oversized text and over-long arrays are rejected before deserializing, and parse errors give
	/// false.
	/// </summary>
	public bool TryRestore(out object? restored)
	{
		restored = null;
		if (Value.ValueKind == JsonValueKind.Undefined || Value.GetRawText().Length > MaxCharacters)
			return false;
		if (Type == "null")
			return Value.ValueKind == JsonValueKind.Null;
		var graph = Type == ScriptTagGraph.WireType;
		Type? type = graph ? typeof(ScriptTagGraph) : null;
		if (Type is null || (!graph && !Types.TryGetValue(Type, out type)) || Value.ValueKind == JsonValueKind.Null || Value.ValueKind == JsonValueKind.Array && Value.GetArrayLength() > MaxElements)
			return false;
		try
		{
			var result = JsonSerializer.Deserialize(Value, type!);
			if (result is null || (graph ? !((ScriptTagGraph)result).IsValid() : !WithinLimits(result)))
				return false;
			restored = result;
			return true;
		}
		catch (JsonException) { }
		catch (FormatException) { }
		catch (OverflowException) { }
		return false;
	}

	/// <summary>
	/// Bounds only strings and arrays. A string string array is also capped by its total text
	/// length, with null items counting as zero.
	/// </summary>
	private static bool WithinLimits(object value)
	{
		if (value is string text)
			return text.Length <= MaxCharacters;
		if (value is not Array array)
			return true;
		if (array.Length > MaxElements)
			return false;
		if (value is string[] strings)
		{
			long characters = 0;
			foreach (var item in strings)
			{
				characters += item?.Length ?? 0;
				if (characters > MaxCharacters)
					return false;
			}
		}
		return true;
	}
}
