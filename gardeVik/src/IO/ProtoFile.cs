namespace gardeVik.IO
{
    /// <summary>Represents a Protobuf file.</summary>
    public class ProtoFile<T> : DataFile<T> where T : class
    {
        private T _object;

        public override T Object
        {
            get { return _object; }
            // ObjectType tracks the runtime type of the assigned value and becomes null when the
            // value is cleared.
            set { _object = value; ObjectType = (value == null ? null : value.GetType()); }
        }

        public override IDataFile<TConvert> As<TConvert>()
        {
            return DataSystem.MakeDataFile<TConvert>(path, DataFormat.Proto, typeof(TConvert), _object as TConvert);
        }

        public override System.Type ObjectType { get; protected set; }

        public override string Extension => "data";

        /// <summary>Initializes a new instance of the ProtoFile class.</summary>
        public ProtoFile(string filename) : base(filename) => AssertTypeSerializable();

        /// <summary>Initializes a new instance of the ProtoFile class.</summary>
        /// <param name="filename">The name of the file, without the extension.</param>
        public ProtoFile(string filename, System.Type type, T data = null) : this(filename)
        {
            Object = data;
            // An explicit type takes precedence over the runtime type of the data, which matters
            // when data is null.
            ObjectType = type ?? data?.GetType();
            // A file built with data counts as loaded without touching disk.
            IsLoaded = data != null;
        }

        /// <summary>Initializes a new instance of the ProtoFile class.</summary>
        /// <param name="filename">The name of the file, without the extension.</param>
        public ProtoFile(string filename, T data) : this(filename, data.GetType(), data)
        { }

        /// <summary>Asserts that the associated type is serializable.</summary>
        private void AssertTypeSerializable() => Utility.AssertSerializable<ProtoBuf.ProtoContractAttribute>(typeof(T));

        /// <summary>Serializes and saves the file to disk.</summary>
        public override void Save()
        {
            string fullPath = PathUtils.AssertValid(path);
            string directory = Utility.GetDirectoryName(fullPath);
            if (directory != null && !System.IO.Directory.Exists(directory))
            {
                System.IO.Directory.CreateDirectory(directory);
            }

            // Config writes are recorded before the file is written, so a watcher can tell this
            // change came from the framework.
            if (IsConfigFile)
            {
                if (Interface.gardeVik?.Plugins?.Configuration?.Watchers?.ConfigWatchers == true)
                {
                    Interface.gardeVik.ConfigChanges.Add(fullPath);
                }
            }

            // An existing file is truncated, so shorter output leaves no stale trailing bytes.
            System.IO.FileMode mode = System.IO.File.Exists(fullPath) ? System.IO.FileMode.Truncate : System.IO.FileMode.Create;
            using (System.IO.FileStream fileStream = System.IO.File.Open(fullPath, mode))
            {
                ProtoBuf.Serializer.Serialize(fileStream, Object);
            }

            // Listeners run only after the stream is closed, so they see the complete file.
            OnWrite?.Invoke(this);

            IsLoaded = true;
        }

        /// <summary>
        /// Serializes the file to a string.
        /// </summary>
        public override string ToString()
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(stream, Object);
                stream.Flush();
                stream.Position = 0;
                // Protobuf output is binary, so the string form is Base64.
                return System.Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>Loads the serialized data from disk.</summary>
        public override void Load()
        {
            using (System.IO.FileStream fileStream = System.IO.File.OpenRead(PathUtils.AssertValid(path)))
            {
                Object = ProtoBuf.Serializer.Deserialize<T>(fileStream);
            }

            OnRead?.Invoke(this);

            IsLoaded = true;
        }

        public override gardeVik.Common.Web.IMultipartFile ToAttachment(string contentType = null)
        {
            return new gardeVik.Common.Web.FileAttachment($"{Filename}.{Extension}", ToString(),
                !string.IsNullOrEmpty(contentType) ? contentType : "application/octet-stream");
        }

        public override void FromString(string binary)
        {
            // Reading back from the Base64 string form is not supported for this format.
            throw new System.NotSupportedException();
        }
    }
}
