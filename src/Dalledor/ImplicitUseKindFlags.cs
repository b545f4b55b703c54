using System;

namespace Dalledor {
	/// <summary>
	/// Defines the possible element use types
	/// </summary>
	[Flags]
	enum ImplicitUseKindFlags {
		/// <summary>
		/// Trigers a Resharper warning of unused var
		/// </summary>
		Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

		/// <summary>
		/// Prevents Resharper warnings of unused var when the element is accessed
		/// </summary>
		Access = 1,

		/// <summary>
		/// Prevents Resharper warnings of unused var when the element is assigned
		/// </summary>
		Assign = 2,

		/// <summary>
		/// Prevents Resharper warnings of unused var when the element was instantiated when calling a fixed signature constructor
		/// </summary>
		InstantiatedWithFixedConstructorSignature = 4,

		/// <summary>
		/// Prevents Resharper warnings of unused var when the element was instantiated with no fixed signature constructor
		/// </summary>
		InstantiatedNoFixedConstructorSignature = 8,
	}

}
