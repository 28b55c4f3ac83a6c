/*
 * Defines two TOML-backed data file types. The non-generic TomlFile serializes its own instance,
 * skipping members marked TomlIgnore, and keeps the exceptions from the last parse for Report to
 * log. The generic TomlFile<T> instead serializes a separate Object of type T, and its
 * promise-based load and save methods pass the file to the shared DataFile Load and Save helpers.
 */
using System.Linq;
using gardeVik.Configuration.Toml;

namespace gardeVik.IO
{
    /// <summary>
    /// Represents a TOML file (asynchronous)
    /// </summary>
    public class TomlFile<T> : TomlFile, IDataFile<T> where T : class
    {
        private T _object;

        /// <summary>
        /// Marked TomlIgnore so these wrapper members are not treated as TOML keys.
        /// </summary>
        [TomlIgnore]
        public T Object
        {
            get => _object;
            set
            {
                _object = value;
                // Assigning null also clears ObjectType, which is why the constructor sets the
                // type again after assigning the object.
                ObjectType = (value == null ? null : value.GetType());
            }
        }

        [TomlIgnore]
        public System.Type ObjectType { get; private set; }

        /// <summary>Initializes a new instance of the TomlFile class.</summary>
        public TomlFile(string filename) : base(filename) { }

        /// <summary>Initializes a new instance of the TomlFile class.</summary>
        public TomlFile(string filename, System.Type type, T data = null) : base(filename)
        {
            Object = data;
            // An explicit type takes precedence over the data's runtime type, giving FromString a
            // concrete type to build when T is object and no data was passed.
            ObjectType = type ?? data?.GetType();
            IsLoaded = data != null;
        }

        /// <summary>Initializes a new instance of the TomlFile class.</summary>
        public TomlFile(string filename, T data) : this(filename, data.GetType(), data) { }

        public override string ToString()
        {
            return TomlConvert.SerializeObject(Object);
        }

        public override void FromString(string toml)
        {
            // A new object is created only when none exists; otherwise the parsed values are
            // populated into the existing instance, keeping its reference.
            if (Object == null)
            {
                // With T as object the generic overload has no concrete type to build, so the
                // stored ObjectType selects it.
                if (typeof(T) == typeof(object))
                {
                    Object = (T)TomlConvert.DeserializeObject(toml, ObjectType, out Exceptions);
                }
                else
                {
                    Object = TomlConvert.DeserializeObject<T>(toml, out Exceptions);
                }
            }
            else
            {
                TomlConvert.PopulateObject(toml, Object, out Exceptions);
            }
        }

        public IDataFile<T> Convert(DataFormat format)
        {
            return DataSystem.Convert(this, format);
        }

        /// <summary>
        /// The TDataFile type argument is not used; this overload returns the same result as
        /// Convert(format).
        /// </summary>
        public IDataFile<T> Convert<TDataFile>(DataFormat format) where TDataFile : IDataFile<T>
        {
            return Convert(format);
        }

        public IDataFile<TConvert> As<TConvert>() where TConvert : class, T
        {
            // The current object is passed only if it is a TConvert; otherwise the new file starts
            // with null data.
            return DataSystem.MakeDataFile<TConvert>(path, DataFormat.Toml, typeof(TConvert), _object as TConvert);
        }

        /// <summary>
        /// Loads the object from disk, using a promise for the result
        /// </summary>
        public IPromise<T> LoadAsync()
        {
            return LoadFile().Then(() => Object);
        }

        /// <summary>
        /// Saves the object to disk, using a promise for the result
        /// </summary>
        public IPromise<T> SaveAsync()
        {
            return SaveFile().Then(() => Object);
        }

        /// <summary>
        /// Loads the file from disk
        /// </summary>
        public IPromise<IDataFile<T>> LoadFile()
        {
            return IO.DataFile.Load<IDataFile<T>>(this);
        }

        /// <summary>
        /// Saves the file to disk
        /// </summary>
        public IPromise<IDataFile<T>> SaveFile()
        {
            return IO.DataFile.Save<IDataFile<T>>(this);
        }
    }

    /// <summary>
    /// Represents a TOML file
    /// </summary>
    public class TomlFile : DataFile
    {
        [TomlIgnore]
        public System.Collections.Generic.IEnumerable<System.Exception> Exceptions;

        [TomlIgnore]
        public override string Extension => "toml";

        /// <summary>
        /// False both before any parse has run, when Exceptions is still null, and when the last
        /// parse produced no exceptions.
        /// </summary>
        [TomlIgnore]
        public bool HasExceptions => Exceptions != null && Exceptions.Any();

        /// <summary>Initializes a new instance of the TomlFile class.</summary>
        public TomlFile(string filename) : base(filename) { }

        public override string ToString()
        {
            // Serializes this instance itself rather than a wrapped object.
            return TomlConvert.SerializeObject(this);
        }

        public override void FromString(string toml)
        {
            // Each parse replaces Exceptions with the new collection rather than adding to it.
            TomlConvert.PopulateObject(toml, this, out Exceptions);
        }

        public override gardeVik.Common.Web.IMultipartFile ToAttachment(string contentType = null)
        {
            return new gardeVik.Common.Web.FileAttachment($"{Filename}.{Extension}", ToString(),
                !string.IsNullOrEmpty(contentType) ? contentType : "text/plain");
        }

        internal void Report(gardeVik.Common.ILogger logger = null)
        {
            logger ??= Interface.gardeVik.RootLogger;
            foreach (System.Exception exception in Exceptions)
            {
                // Syntax errors carry a line and column and are logged with them; every other
                // exception is reported as a mapping failure with only its message.
                if (exception is Tommy.TomlSyntaxException syntaxException)
                {
                    logger.Error($"{Filename}.{Extension}: ({syntaxException.Line}, {syntaxException.Column}): {syntaxException.Message}");
                }
                else
                {
                    logger.Error($"{Filename}.{Extension}: Mapping failure: {exception.Message}");
                }
            }
        }
    }
}
