using System;

namespace DRARIZO.UI
{
	#region Delegate Declarations

	/// <summary>
	/// Represents a delegate to dispatch the calling of methods. This method should take the <see cref="Delegate"/> to invoke/dispatch and its arguments.
	/// </summary>
	public delegate object DispatchMethodHandler(Delegate method, params object[] args);

	#endregion
}
