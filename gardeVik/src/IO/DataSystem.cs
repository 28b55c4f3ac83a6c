using System;

namespace gardeVik.IO
{
    /// <summary>
    /// Makes data files of a format and converts them between formats
    /// </summary>
    public static class DataSystem
    {
        /// <summary>
        /// Makes a data file of the specified format
        /// </summary>
        public static IDataFile<T> MakeDataFile<T>(string filename, DataFormat format, Type type = null, T data = null) where T : class
        {
            switch (format)
            {
                case DataFormat.Proto:
                    return new ProtoFile<T>(filename, type, data);

                default:
                    return new TomlFile<T>(filename, type, data);
            }
        }

        /// <summary>
        /// Makes a file of another format beside the given one, holding the same object
        /// </summary>
        public static IDataFile<T> Convert<T>(IDataFile<T> file, DataFormat format) where T : class
        {
            string filename = System.IO.Path.ChangeExtension(((DataFile)file).path, null);
            return MakeDataFile(filename, format, file.ObjectType, file.Object);
        }
    }
}
