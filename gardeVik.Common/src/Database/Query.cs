using System.Data;

namespace gardeVik.Common.Database
{
    /// <summary>
    /// A SQL statement sent to the database service
    /// </summary>
    public class Query
    {
        /// <summary>
        /// The SQL text
        /// </summary>
        public string Sql { get; set; }

        /// <summary>
        /// The name of the connection to run on
        /// </summary>
        public string Connection { get; set; }

        /// <summary>
        /// The full name of the row type
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// The plugin the row type belongs to
        /// </summary>
        public string Plugin { get; set; }

        /// <summary>
        /// The relation members of the row type that the further column groups fill
        /// </summary>
        public string[] Mapping { get; set; }

        /// <summary>
        /// How the query is run
        /// </summary>
        public QueryType QueryType { get; set; }

        /// <summary>
        /// The query parameters, such as a dictionary of names and values
        /// </summary>
        public object Parameters { get; set; }

        /// <summary>
        /// The name of the transaction the statement belongs to
        /// </summary>
        public string Transaction { get; set; }

        /// <summary>
        /// The command timeout in seconds
        /// </summary>
        public int? Timeout { get; set; }

        /// <summary>
        /// The command type
        /// </summary>
        public CommandType? CommandType { get; set; }

        /// <summary>
        /// Whether the rows are read fully before the reply
        /// </summary>
        public bool Buffered { get; set; } = true;

        /// <summary>
        /// The columns that split the row into its mapped types
        /// </summary>
        public string SplitOn { get; set; }
    }
}
