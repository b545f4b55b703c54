namespace Dalledor {
	/// <summary>
	/// Defines the assertion condition attributes
	/// </summary>
	enum AssertionConditionType {
		/// <summary>
		/// Indicates that the marked parameter should be evaluated to true
		/// </summary>
		IS_TRUE = 0,

		/// <summary>
		/// Indicates that the marked parameter should be evaluated to false
		/// </summary>
		IS_FALSE = 1,

		/// <summary>
		/// Indicates that the marked parameter should be evaluated to null
		/// </summary>
		IS_NULL = 2,

		/// <summary>
		/// Indicates that the marked parameter should be evaluated to not null
		/// </summary>
		IS_NOT_NULL = 3
	}
}
