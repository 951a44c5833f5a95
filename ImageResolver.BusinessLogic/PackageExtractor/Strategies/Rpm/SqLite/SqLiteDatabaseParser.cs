/*
 * Opens an rpm SQLite database file and returns the raw blob column of every row in its Packages
 * table as byte arrays, in reader order. Any failure is logged and returned as null, which
 * RpmDatabaseParser turns into an empty package list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using Peldera.Logging.Abstractions.Interfaces;

namespace ImageResolver.BusinessLogic.PackageExtractor.Strategies.Rpm.SqLite
{
    public class SqLiteDatabaseParser : ISqLiteDatabaseParser
    {
        private readonly IExtendedLogger _logger;

        public SqLiteDatabaseParser(IExtendedLogger logger)
            => (_logger) = (logger);
        
        public List<byte[]> GetDbValues(string sqliteDbFilePath)
        {
            try
            {
                SqliteConnectionStringBuilder connectionStringBuilder = new SqliteConnectionStringBuilder();
                connectionStringBuilder.DataSource = sqliteDbFilePath;
                // ReadWriteCreate creates an empty database if the file is missing; the select
                // then fails for lack of a Packages table, and the method returns null.
                connectionStringBuilder.Mode = SqliteOpenMode.ReadWriteCreate;

                using var connection = new SqliteConnection(connectionStringBuilder.ToString());
                connection.Open();

                var select = connection.CreateCommand();
                select.CommandText = "SELECT blob FROM Packages";

                using var sqliteDataReader = select.ExecuteReader();

                var rpmData = new List<byte[]>();

                while (sqliteDataReader.Read())
                {
                    // Each blob is copied into its own array, so it stays usable after the reader
                    // moves on and the connection is disposed.
                    var blobValue = sqliteDataReader.GetStream(0);
                    
                    using var memoryStream = new System.IO.MemoryStream();
                    blobValue.CopyTo(memoryStream);
                    rpmData.Add(memoryStream.ToArray());
                }

                connection.Close();

                return rpmData;
            }
            catch (Exception e)
            {
                _logger.Error("Failed to extract packages for RPM", e);
                return null;
            }
        }
    }
}
