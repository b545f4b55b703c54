using System;

namespace System.Diagnostics.CodeAnalysis {
	/// <summary>
	/// Indicates that the value of the marked element could never be <c>null</c>
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	internal sealed class NotNullAttribute : Attribute {
	}

}
