/*
 * Migrates a plugin's configuration file along a queue of version pairs, each pairing the file to
 * read with the file to upgrade into. The work runs through the dispatcher inside a promise. Each
 * step loads the old object, fetches the target data file or gives it a fresh object, and passes
 * both to the plugin's OnConfigUpgrade hook. When at least one hook call happened, the last object
 * is written to the last target file, and the first source file is deleted if the final source
 * filename differs.
 */
using System.Collections.Generic;

namespace gardeVik.IO.Schema
{
    internal class ConfigSchemaMigration : SchemaMigration
    {
        public ConfigSchemaMigration(gardeVik.Common.IPlugin plugin, gardeVik.Common.ILogger logger, gardeVik.Plugins.PluginFiles files, gardeVik.Common.IApplication application, gardeVik.Common.IChainDispatcher dispatcher) : base(plugin, logger, files, application, dispatcher)
        { }

        public override IPromise<object> TryUpgrade(Queue<KeyValuePair<IVersionable, IVersionable>> upgradePath)
        {
            return Promise.Create<object>((resolve, reject) =>
            {
                Dispatcher.Dispatch(() =>
                {
                    object lastConfig = null;
                    IVersionable lastVersionable = null;
                    Queue<KeyValuePair<IVersionable, IVersionable>>.Enumerator enumerator = upgradePath.GetEnumerator();
                    IDataFile<object> originalDataFile = null;
                    IDataFile<object> dataFile = null;
                    string originalFilename = string.Empty;
                    bool fileRenamed = false;
                    bool responded = false;
                    while (enumerator.MoveNext())
                    {
                        try
                        {
                            dataFile = LoadFile(enumerator.Current.Key);
                            // The first step that yields a named file is recorded as the original,
                            // later compared with the final file to decide whether it is deleted.
                            if (string.IsNullOrEmpty(originalFilename))
                            {
                                originalFilename = dataFile?.Filename;
                                originalDataFile = dataFile;
                            }

                            lastConfig = dataFile?.Object;
                            IDataFile<object> migratedDataFile = PrepareUpgrade(enumerator.Current.Value);
                            // The hook fires only when a source object existed, and responded then
                            // decides whether anything is written at the end.
                            if (lastConfig != null)
                            {
                                responded = true;
                                Plugin.CallHook("OnConfigUpgrade", new object[] { lastConfig, migratedDataFile.Object });
                            }

                            lastVersionable = enumerator.Current.Value;
                            // The target object becomes the carried value, so a step with a
                            // missing source still leaves the newest target object as the result.
                            lastConfig = migratedDataFile.Object;
                        }
                        catch (System.Exception ex)
                        {
                            // Any exception in a step rejects the promise and ends the dispatched
                            // action at once, skipping the later steps.
                            reject(ex);
                            return true;
                        }
                    }

                    // dataFile is the last source file loaded, so a rename is detected when its
                    // name differs from the first one.
                    if (dataFile != null && dataFile.Filename != originalFilename)
                    {
                        fileRenamed = true;
                    }

                    if (lastVersionable != null && responded)
                    {
                        if (lastVersionable is IVersionableFile lastFile)
                        {
                            // Deleting the original file runs only in the continuation after the
                            // write completes.
                            resolve(Files.Configuration.WriteObject(lastFile.Filename, lastConfig).Then(() =>
                            {
                                if (fileRenamed)
                                {
                                    originalDataFile?.Delete();
                                }

                                return lastConfig;
                            }));
                        }
                        else
                        {
                            reject(new System.Exception(gardeVik.Interface.gardeVik.Strings.Plugin.ConfigVersionEmpty));
                        }
                    }
                    else
                    {
                        // With no hook call nothing is written, and the caller gets the last
                        // target object, or null for an empty queue.
                        resolve(lastConfig);
                    }
                    return true;
                });
            });
        }

        public override IDataFile<object> GetDataFile(IVersionable versionable)
        {
            if (!(versionable is IVersionableFile file))
            {
                return null;
            }

            return Files.Configuration.GetDataFile(file.Type, file.Filename);
        }

        public override System.Type GetImpliedType(System.Type abstractType)
        {
            return abstractType;
        }

        private IDataFile<object> PrepareUpgrade(IVersionable versionable)
        {
            if (!(versionable is IVersionableFile file))
            {
                return null;
            }

            IDataFile<object> dataFile = Files.Configuration.GetDataFile(file.Type, file.Filename);

            if (dataFile.Object == null)
            {
                dataFile.Object = Application.Make<object>(file.Type);
                dataFile.OnCreateObject?.Invoke(dataFile);
            }

            return dataFile;
        }
    }
}
