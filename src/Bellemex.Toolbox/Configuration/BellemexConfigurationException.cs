using System;

namespace Bellemex.Toolbox.Configuration
{
	/// <summary>
	/// Thrown when configuration cannot be loaded or a required value is missing.
	/// </summary>
	public sealed class BellemexConfigurationException : Exception
	{
		public BellemexConfigurationException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Keeps the underlying failure as InnerException so callers can see the cause.
		/// </summary>
		public BellemexConfigurationException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
