/*
 * Marks a hook method as asynchronous and takes the owning plugin's lock as its PluginLock. Every
 * other argument passes unchanged to the HookMethod base constructor.
 */
using System.Collections.Generic;
using System.Reflection;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    internal class AsyncHookMethod : HookMethod
    {
        public AsyncHookMethod(IApplication application, IUniversalProvider provider, Plugin plugin, MethodInfo method, string name = "", ParameterMatching parameterMatching = ParameterMatching.Extended, IEnumerable<IPolicy> gates = null, IContext target = null, string @namespace = "", IEnumerable<DeferAttribute> deferPlugins = null) : base(application, provider, plugin, method, name, parameterMatching, gates, target, @namespace, deferPlugins)
        {
            _isAsync = true;
            PluginLock = plugin.Lock;
        }
    }
}
