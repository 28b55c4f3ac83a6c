namespace gardeVik.IO
{
    /// <summary>
    /// A file on disk holding one object of type T
    /// </summary>
    public interface IDataFile<T> where T : class
    {
        /// <summary>
        /// Gets or sets the object the file holds
        /// </summary>
        T Object { get; set; }

        /// <summary>
        /// Gets the type the object is read as
        /// </summary>
        System.Type ObjectType { get; }

        /// <summary>
        /// Saves the file to disk
        /// </summary>
        void Save();

        /// <summary>
        /// Loads the file from disk
        /// </summary>
        void Load();

        /// <summary>
        /// Makes a file of another format at the same place holding the same object
        /// </summary>
        IDataFile<T> Convert(DataFormat format);

        /// <summary>
        /// Makes a file of the same format at the same place holding the object as a TConvert
        /// </summary>
        IDataFile<TConvert> As<TConvert>() where TConvert : class, T;

        /// <summary>
        /// Loads the object from disk, resolving with the object
        /// </summary>
        IPromise<T> LoadAsync();

        /// <summary>
        /// Saves the object to disk, resolving with the object
        /// </summary>
        IPromise<T> SaveAsync();

        /// <summary>
        /// Loads the file from disk, resolving with the file
        /// </summary>
        IPromise<IDataFile<T>> LoadFile();

        /// <summary>
        /// Saves the file to disk, resolving with the file
        /// </summary>
        IPromise<IDataFile<T>> SaveFile();
    }
}
