/*
 * Counts down from a start value, and its manual-reset event opens once signals bring the count to
 * zero.
 */
using System.Threading;

namespace Dalvonia
{
	public class GCountdownEvent
	{
		long m_remain;
		EventWaitHandle m_event;

		public GCountdownEvent(long count)
		{
			m_remain = count;
			m_event = new ManualResetEvent(count == 0);
		}

		public void Signal()
		{
			// Only the decrement that lands exactly on zero sets the event.
			if (Interlocked.Decrement(ref m_remain) == 0)
				m_event.Set();
		}

		public EventWaitHandle GetHandle()
		{
			return m_event;
		}

		public bool Wait()
		{
			return m_event.WaitOne();
		}

		public long GetRemainCount()
		{
			return m_remain;
		}
	}
}
