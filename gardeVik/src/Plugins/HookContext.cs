using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace gardeVik.Plugins
{
    /// <summary>
    /// Represents hook call with context
    /// </summary>
    public class HookContext : ContextEventCallback<HookEvent, HookContext, Plugin>, Common.IContext, Common.INameable
    {
        #region Fields

        /// <summary>
        /// Player associated with this context
        /// </summary>
        internal Common.IPlayer player;

        /// <summary>
        /// If conflicts have been checked for
        /// </summary>
        private bool _validated = false;

        /// <summary>
        /// If this context is valid, hook can be called
        /// </summary>
        internal bool Valid = false;

        /// <summary>
        /// Name of the context
        /// </summary>
        private string _name;

        /// <summary>
        /// Return value conflicts
        /// </summary>
        private Dictionary<Common.IContext, object> _returnConflicts;

        /// <summary>
        /// Parent context of this context
        /// </summary>
        private HookContext _parent;

        /// <summary>
        /// Whether this context has overriden final value
        /// </summary>
        private bool _overrides;

        /// <summary>
        /// Final return value
        /// </summary>
        internal object finalValue;

        /// <summary>
        /// Whether this context has invoked its callbacks
        /// </summary>
        private bool _invokedCompletion;

        /// <summary>
        /// Whether hooks in this context have all called
        /// </summary>
        private bool _contextEnded;

        /// <summary>
        /// List of plugins subscribed to this hook
        /// </summary>
        private IList<Plugins.Plugin> _subscriptions;

        /// <summary>
        /// Additional context
        /// </summary>
        internal Dictionary<Type, object> argumentContext;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of this context
        /// </summary>
        public string Name
        {
            get => _name;
            private set => _name = value;
        }

        /// <summary>
        /// Gets if this context has conflicts
        /// </summary>
        public bool HasConflict => _returnConflicts?.Count > 0;

        /// <summary>
        /// Gets a dictionary of plugins as keys with conflicting values
        /// </summary>
        public Dictionary<Common.IContext, object> ReturnConflicts
        {
            get => _returnConflicts;
            private set => _returnConflicts = value;
        }

        /// <summary>
        /// Gets how many return results
        /// </summary>
        public int ReturnCount => returnValues.Count;

        /// <summary>
        /// Gets the parent context of this context
        /// </summary>
        public HookContext Parent
        {
            get => _parent;
            internal set => _parent = value;
        }

        /// <summary>
        /// Gets if this context has overriden final value
        /// </summary>
        public bool Overrides
        {
            get => _overrides;
            private set => _overrides = value;
        }

        /// <summary>
        /// Gets or sets the final value of this context
        /// </summary>
        public object FinalValue
        {
            get => finalValue;
            // Any assignment, even of null or the same value, marks the context as overriding.
            set { _overrides = true; finalValue = value; }
        }

        /// <summary>
        /// Gets the indexed list of plugin results
        /// </summary>
        public IDictionary<string, object> ReturnValues
        {
            get => returnValues;
            internal set => returnValues = value;
        }

        /// <summary>
        /// List of return values
        /// </summary>
        internal IDictionary<string, object> returnValues = new Dictionary<string, object>();

        #endregion

        #region Initialization

        /// <summary>
        /// Initializes an instance of a <see cref="HookContext"/>
        /// </summary>
        public HookContext()
        {
        }

        /// <summary>
        /// Initializes an instance of a <see cref="HookContext"/>
        /// </summary>
        /// <param name="signatureContext"></param>
        public HookContext(IEnumerable signatureContext = null)
        {
            // A null sequence leaves argumentContext null; the context lookups below treat a null
            // dictionary as empty.
            if (signatureContext == null)
            {
                return;
            }
            argumentContext = new Dictionary<Type, object>();
            foreach (object context in signatureContext)
            {
                // Keys are the runtime type of each object, so two objects of the same type throw
                // ArgumentException, and a null element throws on GetType.
                argumentContext.Add(context.GetType(), context);
            }
        }

        /// <summary>
        /// Initializes an instance of a <see cref="HookContext"/>
        /// </summary>
        /// <param name="name"></param>
        /// <param name="subscriptions"></param>
        public HookContext(string name, IList<Plugins.Plugin> subscriptions = null)
        {
            _name = name;
            _subscriptions = subscriptions;
        }

        #endregion

        #region Context

        /// <summary>
        /// Add specified object to context by type
        /// </summary>
        /// <param name="object"></param>
        public HookContext AddContext(object @object)
        {
            if (@object == null)
            {
                return this;
            }

            // Created lazily because the parameterless and named constructors leave
            // argumentContext null.
            if (argumentContext == null)
            {
                argumentContext = new Dictionary<Type, object>();
            }

            // The first object of a given type wins; later objects of the same runtime type are
            // ignored rather than replacing it.
            if (!argumentContext.ContainsKey(@object.GetType()))
            {
                argumentContext.Add(@object.GetType(), @object);
            }

            return this;
        }

        /// <summary>
        /// Returns true if specified type is part of the context
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool ContainsType(Type type) => argumentContext?.ContainsKey(type) ?? false;

        /// <summary>
        /// Gets the context area reflecting the specified type if available
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T OfType<T>() => argumentContext != null && argumentContext.TryGetValue(typeof(T), out object ctx) ? (T)ctx : default;

        /// <summary>
        /// Add specified object to context by type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="object"></param>
        public HookContext AddContext(Type type, object @object)
        {
            if (@object == null)
            {
                return this;
            }

            if (argumentContext == null)
            {
                argumentContext = new Dictionary<Type, object>();
            }

            if (!argumentContext.ContainsKey(type))
            {
                // Only this overload sets player, and only when the key is exactly IPlayer; adding
                // a player under its concrete type does not set it.
                if (type == typeof(Common.IPlayer))
                {
                    player = @object as Common.IPlayer;
                }
                // Because the key is the given type, the object can be registered under an
                // interface or base type, and OfType or TryInject must ask for that exact type.
                argumentContext.Add(type, @object);
            }

            return this;
        }

        /// <summary>
        /// Tries to get the injected value of the specified type if it exists
        /// </summary>
        /// <param name="type"></param>
        /// <param name="object"></param>
        /// <returns></returns>
        public bool TryInject(Type type, out object @object)
        {
            if (argumentContext != null)
            {
                return argumentContext.TryGetValue(type, out @object);
            }
            @object = null;
            return false;
        }

        /// <summary>
        /// Gets debug information
        /// </summary>
        /// <returns></returns>
        internal string GetDebugInfo()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Name: " + _name);
            sb.AppendLine($"Validated: { _validated }");
            sb.AppendLine($"Valid: { Valid }");
            sb.AppendLine($"HasConflict: { HasConflict }");
            sb.AppendLine($"Overrides: { Overrides }");
            sb.AppendLine($"PluginCount: { _subscriptions?.Count ?? 0 }");
            sb.AppendLine($"InvokeCompleted: { _invokedCompletion }");
            sb.AppendLine($"OnCompleted: { (OnCompleted != null) }");
            sb.AppendLine($"OnCanceled: { (OnCanceled != null) }");
            sb.AppendLine($"OnFailed: { (OnFailed != null) }");

            return sb.ToString();
        }

        /// <summary>
        /// Validates if all results result in the same one
        /// </summary>
        /// <returns></returns>
        public bool Validate()
        {
            // The result is cached, so values or a final value set after the first call are not
            // checked again until Dispose clears _validated.
            if (_validated)
            {
                return Valid;
            }

            // No return values means nothing can disagree, so the context is valid even if
            // FinalValue was never set.
            if (returnValues.Count == 0)
            {
                return _validated = Valid = true;
            }

            bool valid = true;

            // Without a subscription list there is no way to map a key back to a plugin, so every
            // result is accepted as valid.
            if (_subscriptions != null)
            {
                foreach (KeyValuePair<string, object> kvp in returnValues)
                {
                    object val = kvp.Value;
                    // Null results never conflict, even when finalValue is non-null.
                    if (val != null)
                    {
                        // Value types are compared with Equals so boxed copies match; for example
                        // a boxed 5 equals a finalValue of boxed 5 even though the references
                        // differ.
                        if (val.GetType().IsValueType)
                        {
                            if (!val.Equals(finalValue))
                            {
                                valid = false;
                                // First throws InvalidOperationException when no subscribed plugin
                                // has a Name matching the result key.
                                AddConflict(_subscriptions.First(x => x.Name == kvp.Key), val);
                            }
                        }
                        else if (val != finalValue)
                        {
                            valid = false;
                            AddConflict(_subscriptions.First(x => x.Name == kvp.Key), val);
                        }
                    }
                }
            }

            _validated = true;
            return Valid = valid;
        }

        /// <summary>
        /// Adds a return conflict
        /// </summary>
        /// <param name="context"></param>
        /// <param name="value"></param>
        protected void AddConflict(Common.IContext context, object value)
        {
            if (_returnConflicts == null)
            {
                _returnConflicts = new Dictionary<Common.IContext, object>();
            }

            // Add throws if the same plugin is recorded twice; the _validated guard keeps Validate
            // from running the loop a second time.
            _returnConflicts.Add(context, value);
        }

        /// <summary>
        /// Re-initializes this instance to recycle this context
        /// </summary>
        /// <param name="name"></param>
        /// <param name="subscriptions"></param>
        public void Reset(string name, IList<Plugins.Plugin> subscriptions = null)
        {
            // Only the name and subscriptions are replaced; call Dispose first so values, flags,
            // conflicts and callbacks from the previous use are cleared.
            _name = name;
            _subscriptions = subscriptions;
        }

        /// <summary>
        /// Disposes members stored in this context
        /// </summary>
        public override void Dispose()
        {
            player = null;
            _parent = null;
            _subscriptions = null;
            // Collections are cleared rather than replaced, so the dictionaries are reused when
            // the context is recycled.
            returnValues.Clear();
            finalValue = null;
            // Resetting _validated lets Validate run again once the context is reused.
            _overrides = _invokedCompletion = _contextEnded = _validated = Valid = false;
            _returnConflicts?.Clear();
            argumentContext?.Clear();

            Callback = null;
            OnBefore = OnAfter = OnAlways = OnCompleted = OnCanceled = OnFailed = null;
            BeforeCallback = AfterCallback = AlwaysCallback = CompletedCallback = CanceledCallback = FailedCallback = null;
        }

        #endregion

        #region Invoke

        /// <summary>
        /// Called when the context is canceled or completed
        /// </summary>
        /// <param name="eventArgs"></param>
        /// <param name="sender"></param>
        /// <returns></returns>
        public override bool Invoke(HookEvent eventArgs, Plugins.Plugin sender = null)
        {
            // Once a Canceled, Completed or Failed state has been handled, the next call runs
            // OnAfter once whatever its state, and every later call does nothing and returns true.
            if (_invokedCompletion)
            {
                if (_contextEnded)
                {
                    return true;
                }
                OnAfter?.Invoke(sender, eventArgs);
                return _contextEnded = true;
            }
            switch (eventArgs.state)
            {
                case Common.EventState.Before:
                    OnBefore?.Invoke(sender, eventArgs);
                    break;
                case Common.EventState.Canceled:
                    // The flag is set before the callback so a callback that re-enters Invoke goes
                    // to the OnAfter path instead of firing the terminal callback again.
                    _invokedCompletion = true;
                    OnCanceled?.Invoke(sender, eventArgs);
                    break;
                case Common.EventState.Completed:
                    _invokedCompletion = true;
                    OnCompleted?.Invoke(sender, eventArgs);
                    break;
                case Common.EventState.Failed:
                    _invokedCompletion = true;
                    OnFailed?.Invoke(sender, eventArgs);
                    break;
            }
            // Always returns true, including for states not handled by the switch.
            return true;
        }
        #endregion
    }
}
