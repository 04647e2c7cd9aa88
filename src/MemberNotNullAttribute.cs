namespace System.Diagnostics.CodeAnalysis;

/// <summary>
/// net48 lacks this attribute, which the ReactiveUI source generator puts on the setters of reactive properties.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = true)]
internal sealed class MemberNotNullAttribute(params string[] members) : Attribute
{
	public string[] Members { get; } = members;
}
