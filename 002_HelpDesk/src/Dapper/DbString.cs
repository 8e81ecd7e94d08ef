using System;
using System.Data;

namespace Dapper
{
    /// <summary>
    /// A string parameter with explicit ansi, fixed-length and length settings
    /// </summary>
    public sealed class DbString
    {
        /// <summary>
        /// Create a new DbString
        /// </summary>
        public DbString() { Length = -1; }
        /// <summary>
        /// Ansi vs Unicode
        /// </summary>
        public bool IsAnsi { get; set; }
        /// <summary>
        /// Fixed length
        /// </summary>
        public bool IsFixedLength { get; set; }
        /// <summary>
        /// Length of the string -1 for max
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// The value of the string
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// Add the parameter to the command... internal use only
        /// </summary>
        /// <param name="command"></param>
        /// <param name="name"></param>
        public void AddParameter(IDbCommand command, string name)
        {
            // Fixed length needs an explicit Length, because -1 means max.
            if (IsFixedLength && Length == -1)
            {
                throw new InvalidOperationException("If specifying IsFixedLength,  a Length must also be specified");
            }
            var param = command.CreateParameter();
            param.ParameterName = name;
            param.Value = (object)Value ?? DBNull.Value;

            //Use nvarchar(4000) instead of (max)
            if (Length == -1 && Value != null && Value.Length <= 4000)
            {
                param.Size = 4000;
            }
            else
            {
                // Reached with an explicit Length, or with -1 when Value is null or longer than
                // 4000 characters.
                param.Size = Length;
            }

            // The two flags map onto the four string types. For example, IsAnsi with IsFixedLength
            // gives AnsiStringFixedLength.
            param.DbType = IsAnsi
                               ? (IsFixedLength ? DbType.AnsiStringFixedLength : DbType.AnsiString)
                               : (IsFixedLength ? DbType.StringFixedLength : DbType.String);
            command.Parameters.Add(param);
        }
    }
}
