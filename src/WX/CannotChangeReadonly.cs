/*
 * A serializable exception type whose constructors pass a message, inner exception or
 * serialization data unchanged to System.Exception.
 */
using System;
using System.Runtime.Serialization;

namespace WX {
	[Serializable]
	public class CannotChangeReadonly : Exception {
		public CannotChangeReadonly ()
		{
		}

		public CannotChangeReadonly (string msg, Exception innerException) : base (msg, innerException)
		{
		}

		/// <summary>
		/// The runtime's serializer calls this when rebuilding the exception from stored data.
		/// </summary>
		public CannotChangeReadonly (SerializationInfo sinfo, StreamingContext context) : base (sinfo, context)
		{
		}

		public CannotChangeReadonly (string message) : base (message)
		{
		}
	}
}
