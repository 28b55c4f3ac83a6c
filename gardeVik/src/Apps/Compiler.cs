using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using gardeVik.Plugins.Compiler;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace gardeVik.Apps
{
    /// <summary>
    /// Compiles batches of plugin files in process with Roslyn, each batch into one assembly, and
    /// hands the finished batches back
    /// </summary>
    internal class Compiler
    {
        private static int _assemblyCount;

        private readonly ConcurrentQueue<CompilerRequest> _finished = new ConcurrentQueue<CompilerRequest>();

        static Compiler()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => ResolveAssembly(new AssemblyName(args.Name));
        }

        /// <summary>
        /// Finds an assembly a plugin was compiled against that the runtime can't find itself: a
        /// plugin assembly (loaded from its image, so it has no file) or an assembly file a plugin
        /// references beside the gardeVik assemblies
        /// </summary>
        private static Assembly ResolveAssembly(AssemblyName name)
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().LastOrDefault(x => x.FullName == name.FullName);
            string path = Path.Combine(Path.GetDirectoryName(typeof(Compiler).Assembly.Location), name.Name + ".dll");
            return assembly ?? (File.Exists(path) ? Assembly.LoadFrom(path) : null);
        }

        /// <summary>
        /// Compiles the batch: DLLBytes gets the assembly of the plugins that compile and
        /// ErrorMessages (and each failed plugin's Errors) the errors of the others
        /// </summary>
        public void Compile(CompilerRequest request)
        {
            List<CompilePluginRequest> plugins = new List<CompilePluginRequest>(request.Plugins);
            Dictionary<string, MetadataReference> references = GetReferences(request);
            string assemblyName = $"gardeVik.Plugins.{string.Join("_", plugins.Select(x => x.Name))}_{Interlocked.Increment(ref _assemblyCount)}";
            request.Logger.Debug($"Compiling {string.Join(", ", plugins.Select(x => x.FileName))}");

            // Plugins with errors leave the batch until the rest compiles or none is left; the rest
            // compile against the last working builds of those that left
            while (plugins.Count > 0)
            {
                CSharpCompilation compilation = CSharpCompilation.Create(assemblyName, plugins.Select(x => x.SyntaxTree), references.Values,
                    new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary, optimizationLevel: OptimizationLevel.Release));
                using (MemoryStream stream = new MemoryStream())
                {
                    EmitResult result = compilation.Emit(stream);
                    if (result.Success)
                    {
                        request.DLLBytes = stream.ToArray();
                        break;
                    }

                    foreach (Diagnostic error in result.Diagnostics.Where(x => x.Severity == DiagnosticSeverity.Error))
                    {
                        CompilePluginRequest plugin = plugins.FirstOrDefault(x => x.SyntaxTree == error.Location.SourceTree);
                        foreach (CompilePluginRequest failed in plugin != null ? new[] { plugin } : plugins.ToArray())
                        {
                            if (!request.ErrorMessages.TryGetValue(failed.Name, out List<string> messages))
                            {
                                request.ErrorMessages.Add(failed.Name, messages = new List<string>());
                            }

                            messages.Add(error.ToString());
                            failed.Errors.Add(error.ToString());
                        }
                    }

                    foreach (CompilePluginRequest failed in plugins.Where(x => request.ErrorMessages.ContainsKey(x.Name)).ToArray())
                    {
                        plugins.Remove(failed);
                        AddBuild(references, failed.PluginName, request.Client.GetCompiledPlugin(failed.PluginName)?.Image);
                    }
                }
            }

            _finished.Enqueue(request);
        }

        /// <summary>
        /// Gets a compiled batch
        /// </summary>
        public bool TryDequeueRequest(out CompilerRequest request)
        {
            return _finished.TryDequeue(out request);
        }

        /// <summary>
        /// Gets the assemblies of the batch's plugins and the images of the plugins they require
        /// that are not in the batch: queued ones already compiled, or else their last working build
        /// </summary>
        private static Dictionary<string, MetadataReference> GetReferences(CompilerRequest request)
        {
            Dictionary<string, MetadataReference> references = new Dictionary<string, MetadataReference>();
            foreach (CompilePluginRequest plugin in request.Plugins)
            {
                foreach (AssemblyReference reference in plugin.ReferencedAssemblies.Values.Where(x => x.Reference != null))
                {
                    references[reference.Name] = reference.Reference;
                }

                lock (plugin.ReferenceLock)
                {
                    foreach (PluginReference required in plugin.PluginReferences.Where(x => request.Plugins.All(p => p.PluginName != x.PluginName)))
                    {
                        AddBuild(references, required.PluginName, request.Client.GetPendingPlugin(required.PluginName)?.CompiledImage ?? request.Client.GetCompiledPlugin(required.PluginName)?.Image);
                    }
                }
            }

            return references;
        }

        /// <summary>
        /// Adds the image of a plugin's build to the references, if there is one
        /// </summary>
        private static void AddBuild(Dictionary<string, MetadataReference> references, string pluginName, byte[] image)
        {
            if (image != null)
            {
                references["plugin " + pluginName] = MetadataReference.CreateFromImage(image);
            }
        }
    }
}
