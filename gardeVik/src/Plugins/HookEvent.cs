using System;
using System.Collections;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    /// <summary>
    /// Context as an event object exclusively for hooks. 
    /// </summary>
    public class HookEvent : EventArgs<HookContext>
    {
        internal bool AuthorizedAsCommand;

        /// <inheritdoc />
        public HookEvent()
        {
            context = new HookContext();
        }

        /// <inheritdoc />
        public HookEvent(IEnumerable signatureContext = null)
        {
            context = new HookContext(signatureContext);
        }

        /// <summary>
        /// Type keyed pair for hooks with extended context injection. Uses dereferenced resources from context.
        /// </summary>
        public bool TryInject(Type type, out object @object)
        {
            return context.TryInject(type, out @object);
        }
        
        /// <summary>
        /// Resets the event for pooled reuse: state back to Null, reason and command authorization
        /// cleared.
        /// </summary>
        public override void Dispose()
        {
            state = EventState.Null;
            stateReason = string.Empty;
            AuthorizedAsCommand = false;
            context.Dispose();
        }

        /// <summary>
        /// Swaps in an existing context without disposing the current one.
        /// </summary>
        internal HookEvent Bind(HookContext context)
        {
            this.context = context;
            return this;
        }
    }
}
