using System;
using System.IO;
using gardeVik.Configuration.Toml;

namespace gardeVik.IO
{
    /// <summary>
    /// A file under the instance folder that is stored as text through ToString and FromString
    /// </summary>
    public abstract class DataFile
    {
        /// <summary>
        /// The file's path, with its extension
        /// </summary>
        protected internal string path;

        /// <summary>
        /// Gets the file name without its directory and extension
        /// </summary>
        [TomlIgnore]
        public string Filename { get; }

        /// <summary>
        /// Gets the file extension, without the dot
        /// </summary>
        [TomlIgnore]
        public abstract string Extension { get; }

        /// <summary>
        /// Gets whether the file was loaded from or saved to disk (or made with its data)
        /// </summary>
        [TomlIgnore]
        public bool IsLoaded { get; protected set; }

        /// <summary>
        /// Gets whether the file lies in the configuration folder
        /// </summary>
        [TomlIgnore]
        public bool IsConfigFile => PathUtils.IsConfig(path);

        /// <summary>
        /// Called after the file was read from disk
        /// </summary>
        [TomlIgnore]
        public Action<DataFile> OnRead { get; set; }

        /// <summary>
        /// Called after the file was written to disk
        /// </summary>
        [TomlIgnore]
        public Action<DataFile> OnWrite { get; set; }

        /// <summary>Initializes a new instance of the DataFile class.</summary>
        /// <param name="filename">The file's path, with or without the extension</param>
        protected DataFile(string filename)
        {
            path = filename.EndsWith("." + Extension) ? filename : $"{filename}.{Extension}";
            Filename = Utility.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Serializes the file to text
        /// </summary>
        public abstract override string ToString();

        /// <summary>
        /// Reads the file from text
        /// </summary>
        public abstract void FromString(string text);

        /// <summary>
        /// Makes an attachment holding the file's text
        /// </summary>
        public abstract gardeVik.Common.Web.IMultipartFile ToAttachment(string contentType = null);

        /// <summary>Serializes and saves the file to disk.</summary>
        public virtual void Save()
        {
            string fullPath = PathUtils.AssertValid(path);
            string directory = Utility.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Config writes are recorded first, so a watcher can tell this change came from the
            // framework
            if (IsConfigFile && Interface.gardeVik?.Plugins?.Configuration?.Watchers?.ConfigWatchers == true)
            {
                Interface.gardeVik.ConfigChanges.Add(fullPath);
            }

            File.WriteAllText(fullPath, ToString());
            OnWrite?.Invoke(this);
            IsLoaded = true;
        }

        /// <summary>Loads the file from disk.</summary>
        public virtual void Load()
        {
            FromString(File.ReadAllText(PathUtils.AssertValid(path)));
            OnRead?.Invoke(this);
            IsLoaded = true;
        }

        /// <summary>
        /// Loads a file from disk; the promise resolves with the file or rejects with the error
        /// </summary>
        public static IPromise<T> Load<T>(DataFile file)
        {
            return Settle<T>(file, file.Load);
        }

        /// <summary>
        /// Saves a file to disk; the promise resolves with the file or rejects with the error
        /// </summary>
        public static IPromise<T> Save<T>(DataFile file)
        {
            return Settle<T>(file, file.Save);
        }

        private static IPromise<T> Settle<T>(DataFile file, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                return Promise.Reject<T>(ex);
            }

            return Promise.Resolve((T)(object)file);
        }
    }

    /// <summary>
    /// A data file holding one object of type T
    /// </summary>
    public abstract class DataFile<T> : DataFile, IDataFile<T> where T : class
    {
        /// <summary>Initializes a new instance of the DataFile class.</summary>
        protected DataFile(string filename) : base(filename) { }

        /// <summary>Gets or sets the object the file holds.</summary>
        public abstract T Object { get; set; }

        /// <summary>Gets the type the object is read as.</summary>
        public abstract Type ObjectType { get; protected set; }

        /// <summary>Makes a file of the same format at the same place holding the object as a TConvert.</summary>
        public abstract IDataFile<TConvert> As<TConvert>() where TConvert : class, T;

        /// <summary>Makes a file of another format at the same place holding the same object.</summary>
        public IDataFile<T> Convert(DataFormat format)
        {
            return DataSystem.Convert(this, format);
        }

        /// <summary>Loads the object from disk, resolving with the object.</summary>
        public IPromise<T> LoadAsync()
        {
            return LoadFile().Then(() => Object);
        }

        /// <summary>Saves the object to disk, resolving with the object.</summary>
        public IPromise<T> SaveAsync()
        {
            return SaveFile().Then(() => Object);
        }

        /// <summary>Loads the file from disk, resolving with the file.</summary>
        public IPromise<IDataFile<T>> LoadFile()
        {
            return Load<IDataFile<T>>(this);
        }

        /// <summary>Saves the file to disk, resolving with the file.</summary>
        public IPromise<IDataFile<T>> SaveFile()
        {
            return Save<IDataFile<T>>(this);
        }
    }
}
