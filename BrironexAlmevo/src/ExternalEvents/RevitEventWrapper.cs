/*
 * Base for external-event handlers that take an argument. Raise stores the value under a lock and
 * raises the event that the constructor created for this instance. When Revit runs that event,
 * Execute takes the stored value, resets it to default, and passes it to the subclass's Execute. A
 * Raise made before the event runs replaces any value stored earlier, so only the latest one is
 * delivered.
 */
using Autodesk.Revit.UI;

namespace Brironex.Almevo.ExternalEvents
{
	public abstract class RevitEventWrapper<T> : IExternalEventHandler
	{

        private object @lock;

        private T savedArgs;

        private ExternalEvent revitEvent;

        public RevitEventWrapper()
        {
            this.revitEvent = ExternalEvent.Create(this);
            this.@lock = new object();
        }

        public abstract void Execute(UIApplication app, T args);

        public void Execute(UIApplication app)
        {
            T args;
            lock (this.@lock)
            {
                args = this.savedArgs;
                this.savedArgs = default(T);
            }
            this.Execute(app, args);
        }

        public string GetName()
        {
            return this.GetType().Name;
        }

        public void Raise(T args)
        {
            lock (this.@lock)
            {
                this.savedArgs = args;
            }
            this.revitEvent.Raise();
        }
    }
}
