/*
 * Holds an ordered set of policies and checks a caller against them: Authorize walks the policies
 * in sequence, returns false at the first one that fails and true when all pass or when there are
 * none. Constructors take policies directly or permission strings, which are wrapped into a single
 * AllAttribute. SetupGates marks the validator as gated and caches one enumerator over the
 * policies. Authorize resets and reuses that enumerator on every call, so calls on one instance
 * share its state. Each policy is checked either on the caller's gate or, when it names a gate
 * type, on a gate resolved by injection against the context's type, with a singleton lookup as the
 * fallback.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using gardeVik.Common;
using gardeVik.Plugins;

namespace gardeVik.Auth
{
    /// <summary>
    /// Represents a policy validator.
    /// </summary>
    public class PolicyValidator : IPolicyValidator
    {
        /// <summary>
        /// One enumerator reused by every Authorize call; it stays null until SetupGates receives
        /// at least one policy.
        /// </summary>
        private IEnumerator<IPolicy> _gateEnumerator;
        /// <summary>
        /// True only when SetupGates got a non-empty sequence; while false, Authorize allows
        /// everything and never touches _gateEnumerator.
        /// </summary>
        internal bool IsGated;

        /// <summary>
        /// Gets the gates.
        /// </summary>
        public IEnumerable<IPolicy> Gates { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyValidator"/> class.
        /// </summary>
        /// <param name="gates"></param>
        public PolicyValidator(IEnumerable<IPolicy> gates)
        {
            // A null or empty sequence leaves Gates null, not empty.
            Gates = SetupGates(gates);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyValidator"/> class.
        /// </summary>
        /// <param name="permission"></param>
        public PolicyValidator(string permission)
        {
            // A single string is passed in expanded params form, so it always becomes a
            // one-element array; even a null permission yields one AllAttribute and a gated
            // validator.
            Gates = SetupGates(ConvertPermission(permission));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PolicyValidator"/> class.
        /// </summary>
        /// <param name="permissions"></param>
        public PolicyValidator(params string[] permissions)
        {
            // The array is passed as is, so a null or zero-length array produces no policy and
            // leaves the validator ungated.
            Gates = SetupGates(ConvertPermission(permissions));
        }

        /// <summary>
        /// All permissions go into one AllAttribute, so they are checked together through
        /// IGate.All. For example, ("a.use", "a.admin") yields one policy requiring both.
        /// </summary>
        private IEnumerable<IPolicy> ConvertPermission(params string[] permissions)
        {
            List<IPolicy> policies = null;
            if (permissions != null && permissions.Length > 0)
            {
                policies = new List<IPolicy>
                {
                    new AllAttribute(permissions)
                };
            }
            // Returns null rather than an empty list; SetupGates treats null as "no gates".
            return policies;
        }

        private IEnumerable<IPolicy> SetupGates(IEnumerable<IPolicy> gates)
        {
            // Any() enumerates the sequence once just to test for emptiness; Authorize enumerates
            // it again on each call.
            if (gates != null && gates.Any())
            {
                IsGated = true;
                // The enumerator is captured here, and Authorize rewinds it with Reset instead of
                // requesting a new one.
                _gateEnumerator = gates.GetEnumerator();
                return gates;
            }
            return null;
        }

        /// <summary>
        /// Process the gates of the gatekeeper.
        /// </summary>
        /// <param name="gate">The gatekeeper.</param>
        /// <param name="context">The context.</param>
        /// <param name="arguments">Arguments to follow the gates.</param>
        /// <returns>True if every gate passed, else false.</returns>
        public bool Authorize(IGate gate, IContext context, params object[] arguments)
        {
            // With no policies, every request is authorized.
            if (!IsGated)
            {
                return true;
            }
            // Rewinds to the first policy so each call sees the full list. This needs an
            // enumerator that supports Reset, as List's does; yield-based sequences throw
            // NotSupportedException here.
            _gateEnumerator.Reset();
            while (_gateEnumerator.MoveNext())
            {
                // Declared per policy because TryGetSingleton takes it by ref.
                IGate subGate = null;
                // Policies are matched by runtime type; a policy of any other type hits no case
                // and is skipped, which counts as passing.
                switch (_gateEnumerator.Current)
                {
                    // allows gate
                    case AllowsAttribute allows:
                        // With no gate type named, the check runs on the gate passed in by the
                        // caller.
                        if (allows.gateType == null)
                        {
                            if (!gate.Allows(allows.permission, arguments))
                            {
                                return false;
                            }
                            break;
                        }
                        // First tries to create the named gate type through injection with the
                        // context's type. If injection fails or the result is not an IGate,
                        // control falls through to the singleton lookup below.
                        if (Interface.gardeVik.Application.TryInject(allows.gateType, context.GetType(), null, out object injectedGateObj))
                        {
                            subGate = injectedGateObj as IGate;
                            if (subGate != null)
                            {
                                if (!subGate.Allows(allows.permission, arguments))
                                {
                                    return false;
                                }
                                break;
                            }
                        }

                        // The || short-circuits, so Allows is only called when a singleton was
                        // found; a missing singleton fails the policy.
                        if (!Interface.gardeVik.Application.TryGetSingleton(allows.gateType, ref subGate) || !subGate.Allows(allows.permission, arguments))
                        {
                            return false;
                        }
                        break;

                    // denies gate
                    case DeniesAttribute denies:
                        // Same resolution order as the allows case, but the policy passes only
                        // when Denies returns true.
                        if (denies.gateType == null)
                        {
                            if (!gate.Denies(denies.permission, arguments))
                            {
                                return false;
                            }
                            break;
                        }
                        // Injection is tried before the singleton lookup, exactly as for allows.
                        if (Interface.gardeVik.Application.TryInject(denies.gateType, context.GetType(), null, out object deniesValueObj))
                        {
                            subGate = deniesValueObj as IGate;
                            if (subGate != null)
                            {
                                if (!subGate.Denies(denies.permission, arguments))
                                {
                                    return false;
                                }
                                break;
                            }
                        }

                        // A missing singleton or a false Denies result fails the whole
                        // authorization.
                        if (!Interface.gardeVik.Application.TryGetSingleton(denies.gateType, ref subGate) || !subGate.Denies(denies.permission, arguments))
                        {
                            return false;
                        }
                        break;

                    // any gate
                    case AnyAttribute any:
                        // Passes the whole permission list to IGate.Any; the gate decides how many
                        // must match.
                        if (any.gateType == null)
                        {
                            if (!gate.Any(any.permissions, arguments))
                            {
                                return false;
                            }
                            break;
                        }
                        if (Interface.gardeVik.Application.TryInject(any.gateType, context.GetType(), null, out object anyValueObj))
                        {
                            subGate = anyValueObj as IGate;
                            if (subGate != null)
                            {
                                if (!subGate.Any(any.permissions, arguments))
                                {
                                    return false;
                                }
                                break;
                            }
                        }

                        // Resolution failure here also fails authorization rather than skipping
                        // the policy.
                        if (!Interface.gardeVik.Application.TryGetSingleton(any.gateType, ref subGate) || !subGate.Any(any.permissions, arguments))
                        {
                            return false;
                        }
                        break;

                    // all gate
                    case AllAttribute all:
                        // This case also handles the policy built by ConvertPermission, whose
                        // gateType is never set there, so the caller's gate is used unless the
                        // attribute sets a gate type by default.
                        if (all.gateType == null)
                        {
                            if (!gate.All(all.permissions, arguments))
                            {
                                return false;
                            }
                            break;
                        }
                        if (Interface.gardeVik.Application.TryInject(all.gateType, context.GetType(), null, out object allValueObj))
                        {
                            subGate = allValueObj as IGate;
                            if (subGate != null)
                            {
                                if (!subGate.All(all.permissions, arguments))
                                {
                                    return false;
                                }
                                break;
                            }
                        }

                        // The fallback singleton must implement IGate; a missing one fails the
                        // policy.
                        if (!Interface.gardeVik.Application.TryGetSingleton(all.gateType, ref subGate) || !subGate.All(all.permissions, arguments))
                        {
                            return false;
                        }
                        break;

                    // none gate
                    case NoneAttribute none:
                        // The policy passes when IGate.None returns true for the listed
                        // permissions.
                        if (none.gateType == null)
                        {
                            if (!gate.None(none.permissions, arguments))
                            {
                                return false;
                            }
                            break;
                        }
                        if (Interface.gardeVik.Application.TryInject(none.gateType, context.GetType(), null, out object noneValueObj))
                        {
                            subGate = noneValueObj as IGate;
                            if (subGate != null)
                            {
                                if (!subGate.None(none.permissions, arguments))
                                {
                                    return false;
                                }
                                break;
                            }
                        }

                        // Same singleton fallback as the other cases.
                        if (!Interface.gardeVik.Application.TryGetSingleton(none.gateType, ref subGate) || !subGate.None(none.permissions, arguments))
                        {
                            return false;
                        }
                        break;
                }
            }
            // Reached only when no policy returned false.
            return true;
        }
    }
}
