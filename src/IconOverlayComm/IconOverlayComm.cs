/*
 * Forwards overlay control commands from managed code to a native communicator, calling static
 * NativeCommunicator functions and a held native communicator pointer. Restart clears the overlay,
 * stops, resets overlays and then starts again.
 */
using System;
using System.Runtime.InteropServices;

namespace IconOverlayComm {
	public partial class CComWrapper : ICOMWrapper, IDisposable {
		/// <summary>
		/// Restart, Reset and SaveOverlayToDisk dereference this pointer, so it must point to a
		/// live communicator before any of them is called.
		/// </summary>
		private unsafe CCommunicator* m_pCommunicator;

		private void DestroyWrapper() {
		}

		public virtual void Stop() {
			NativeCommunicator.StopCommunicator();
		}

		public virtual unsafe void Restart() {
			m_pCommunicator->ClearOverlay();
			NativeCommunicator.StopCommunicator();
			NativeCommunicator.ResetOverlays();
			NativeCommunicator.StartCommunicator(0);
		}

		public virtual unsafe void Reset() {
			NativeCommunicator.ResetOverlays();
			m_pCommunicator->ClearOverlay();
		}

		public virtual unsafe void SaveOverlayToDisk() {
			m_pCommunicator->SaveOverlayToFile();
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing) {
			if (disposing) {
				DestroyWrapper();
			}
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}

namespace IconOverlayComm {
	public interface ICOMWrapper {
		/// <summary>
		/// U1 marshals these booleans as a single byte.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		bool RemoveFileInfo(string theString);
		[return: MarshalAs(UnmanagedType.U1)]
		bool UpdateFileStatus(string theString, int nState);
		int GetFileStatus(string theString);
		void Stop();
		void Restart();
		void Reset();
		void SaveOverlayToDisk();
	}
}
