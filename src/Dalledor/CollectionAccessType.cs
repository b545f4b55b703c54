using System;

namespace Dalledor {
	/// <summary>
	/// Defines the possible collection access types
	/// </summary>
	[Flags]
	enum CollectionAccessType {
		/// <summary>
		/// Unknown access type
		/// </summary>
		None = 0,
		/// <summary>
		/// Indicates that the collection readable content is accessed
		/// </summary>
		Read = 1,

		/// <summary>
		/// Indicates that the collection content, stored by reference, is accessed and possibly modified
		/// </summary>
		ModifyExistingContent = 2,

		/// <summary>
		/// Indicates that the collection content, stored by reference, is or can be modified
		/// </summary>
		UpdatedContent = 6
	}

}
