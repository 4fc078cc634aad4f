/*
 * Bundles an event listener with its owner and integer event type into one record, which the
 * constructor always marks active.
 */
using System;
using wx;

namespace WX
{
  internal struct SListener
  {
    public EventListener listener;
    public object owner;
    public int eventType;
    public Boolean active;
		
    public SListener(EventListener listener, object owner, int eventType)
    {
      this.listener = listener;
      this.owner = owner;
      this.eventType = eventType;
      this.active = true;
    }
  }
}
