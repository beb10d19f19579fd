/*
 * Wraps SQL Server access for the data layer. It builds connection strings and keeps one lazily
 * created SqlConnection that the instance query and command methods share. Static helpers open
 * their own short-lived connections to create, drop or rename databases. ChangeDatabase, Reset and
 * Dispose clear the cached connection, so the next read of Connection builds a fresh one from the
 * current m_connectionString. Most SQL text is assembled as strings, with QuoteName and
 * QuoteLiteral doubling brackets or quotes where names and values are embedded. Failures are
 * mostly reported through out parameters or a false or -1 result rather than thrown.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data;
using TORLATIX.Core;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace TORLATIX.Data.MSSQL
{
	/********************************
  * class ConnectionProvider
  *
  ********************************/
	public class ConnectionProvider : BaseProvider, IDisposable
	{
    public const string LOCAL_SERVER = ".\\SQLEXPRESS";
    public const string DEFAULT_INSTANCE = "MSSQLSERVER";
    /// <summary>
    /// Attach mode is chosen when the options string contains this word (via ContainsCaseLess); in
    /// that mode the database name is a database file to attach, see CreateConnectionString.
    /// </summary>
    public const string OPTION_ATTACH = "ATTACH";
    public const string OPTION_PROVIDER = "System.Data.SqlClient";
    public const int MSSQL_ERR_DROP_CONSTRAINT = 4902;

    /// <summary>
    /// Set only by the full constructor; when true, ChangeDatabase leaves the connection string and
    /// cached connection alone. The connection-string constructor leaves it false.
    /// </summary>
    private bool m_isAttached;
    /// <summary>
    /// Created on the first read of Connection. ChangeDatabase and Dispose close and dispose it,
    /// while Reset only drops the reference.
    /// </summary>
    private SqlConnection m_connection;

		/// <summary>
		/// Builds the connection string from the parts and mirrors every part into
		/// m_connectionInfo, so ChangeDatabase can later rebuild a string from them. isEncrypted is
		/// only stored in the info object and is not passed to CreateConnectionString.
		/// </summary>
		public ConnectionProvider(string dataSource, string databaseName, string userName=null, string password=null, bool integratedSecurity=false, bool isEncrypted=false, string options=null)
		{
		  // Used variables for MSSQL Server (the default)
		  // ------------------------------------------------------------
		  m_providerName = OPTION_PROVIDER;
      m_isAttached = options==null ? false : options.ContainsCaseLess(OPTION_ATTACH);
      m_connectionString = CreateConnectionString(dataSource, databaseName, integratedSecurity, userName, password, options);
      
      // defaults for the internal data holder object
      // ------------------------------------------------------------
		  m_connectionInfo.DatabaseType = DatabaseType.MSSQL;
		  m_connectionInfo.DataSource = dataSource;
		  m_connectionInfo.DatabaseName = databaseName;
		  m_connectionInfo.UserName = userName;
		  m_connectionInfo.Password = password;
		  m_connectionInfo.IntegratedSecurity = integratedSecurity;
		  m_connectionInfo.Encrypted = isEncrypted;
		  m_connectionInfo.Options = options;
		  // ServerDataFolder is filled in later by CheckConnection.
		  m_connectionInfo.ServerDataFolder = null;
		  m_connectionInfo.FileBaseExtension = null;
  	  m_connectionInfo.ConnectionString = m_connectionString;
		}

		/// <summary>
		/// Takes a finished connection string as is. This constructor does not fill the server,
		/// database or user parts of m_connectionInfo, which ChangeDatabase later reads.
		/// </summary>
		public ConnectionProvider(string connectionString)
		{
		  // Used variables for MSSQL Server (the default)
		  // ------------------------------------------------------------
		  m_providerName = OPTION_PROVIDER;
      
      // defaults for the internal data holder object
      // ------------------------------------------------------------
		  m_connectionInfo.DatabaseType = DatabaseType.MSSQL;
  	  m_connectionString = connectionString;
  	  m_connectionInfo.ConnectionString = connectionString;
		}

    [ReadOnly(true)]
		public override bool EntityCapable
		{
		  get
		  {//////////////////////////////////////
		    return true;
		  }
		}
    
		[ReadOnly(true)]
		public override DbConnection Connection
		{
		  // Creates the SqlConnection on first access and returns the same instance afterwards. It
		  // is never opened here, so callers check State and open it themselves. A construction
		  // failure, such as a malformed string, is rethrown as a data error whose context carries
		  // the string with its password masked.
		  get
		  {///////////////////////////////////////////////////////////////////////////////////////////////////////
		    try
		    {
          if (m_connection==null)
			      m_connection = new SqlConnection(m_connectionString);
			}
			catch (Exception E)
			{
			  throw Data.GenerateError("MSSQL.ConnectionProvider", "Connection", DataErrors.CannotCreateConnection, E, HidePassword(m_connectionString));
			}
			return m_connection;
		  }
		}

    #region Public method
    /// <summary>
    /// Example: ("srv", "Sales", false, "u", "p", null) gives Data Source=srv, Initial
    /// Catalog=Sales, User ID=u, Password=p, pooling on, a 15 second timeout, and Persist Security
    /// Info and MultipleActiveResultSets on.
    /// </summary>
    public static string CreateConnectionString(string dataSource, string databaseName, bool integratedSecurity, string userName, string password, string options)
    {
      SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();

      builder.DataSource = dataSource;
      // In attach mode databaseName is the database file attached to a user instance. Pooling is
      // off and the timeout is raised to 1500 seconds.
      if (options != null && options.ContainsCaseLess(OPTION_ATTACH))
      {
        if (!string.IsNullOrEmpty(databaseName))
          builder.AttachDBFilename = databaseName;
        builder.UserInstance = true;
        builder.Pooling = false;
        builder.ConnectTimeout = 1500; // is required when using Attached Database
      }
      else
      {
        // An empty name leaves Initial Catalog unset, so the server uses the login's default
        // database.
        if (!string.IsNullOrEmpty(databaseName))
          builder.InitialCatalog = databaseName;
        builder.Pooling = true;
        builder.ConnectTimeout = 15; // normal timeout in seconds
      }
      builder.IntegratedSecurity = integratedSecurity;
      // With integrated security the Windows login is used, so user name and password are left out
      // of the string.
      if (!integratedSecurity)
      {
        if (!string.IsNullOrEmpty(userName))
          builder.UserID = userName;
        if (!string.IsNullOrEmpty(password))
          builder.Password = password;
      }
      // Keeps the password in the connection's ConnectionString after it has been opened.
      builder.PersistSecurityInfo = true;
      // Allows several active readers on one connection, which matters because the instance
      // methods share the single m_connection.
      builder.MultipleActiveResultSets = true;

      return builder.ToString();
    }

    /// <summary>
    /// Returns an unopened connection that the caller owns and must dispose.
    /// </summary>
    public static DbConnection CreateConnection(string connectionString)
    {
      return new SqlConnection(connectionString);
    }

    /// <summary>
    /// Bulk-inserts the Add-style items of the collection into the table named by col.TableName and
    /// returns whether the bulk copy succeeded.
    /// </summary>
    public override bool Proceed(DbDataTransferCollection col)
    {
      bool bReturn = false;

      SqlConnection connection = Connection as SqlConnection;
      // Remembers whether the connection was closed, so it is closed again only if this method
      // opened it.
      bool bClosed = connection.State == ConnectionState.Closed;
      if (bClosed)
        connection.Open();

      DataTable data = new DataTable(col.TableName);

      var defaultTransferStyle = col.TransferType;

      using (SqlCommand cmd = connection.CreateCommand())
      {
        // This SELECT is used only by FillSchema, which reads the column definitions without rows,
        // so data starts as an empty table with the server's columns.
        cmd.CommandText = "SELECT * FROM " + col.TableName;

        using (var source = new SqlDataAdapter(cmd))
        {
           source.FillSchema(data, SchemaType.Source); 
        }

        // Example: table columns [ID, Name, Date] with FieldNames [Name, ID] give {0→1, 1→0}; Date
        // has no source and is left out.
        var workingColumns = new Dictionary<int, int>(); // Key = The index in the data table, Value = The index in the transfer collection
        for (int i = 0; i < data.Columns.Count; i++)
        {
          var c = col.FieldNames.IndexOf(data.Columns[i].ColumnName);
          if (c >= 0)
            workingColumns.Add(i, c);
        }
        // Only items whose effective style is Add produce rows; items with any other style are
        // ignored here.
        foreach (var t in col)
        {
          var values = t.GetValues();

          // An item marked Default takes the collection's TransferType.
          DbDataTransferType style = t.TransferType == DbDataTransferType.Default ? defaultTransferStyle : t.TransferType;
          if (style == DbDataTransferType.Add)
          {
            // Columns that are missing from FieldNames keep the new row's default value.
            DataRow row = data.NewRow();
            foreach (var e in workingColumns)
            {
              var v = values[e.Value];
              // DataRow does not accept null, so a missing value becomes DBNull.
              if (v == null)
                v = DBNull.Value;
              row[e.Key] = v;
            }

            data.Rows.Add(row);
          }
        }
      }

      // Any exception from the bulk copy only leaves the result false. Errors from the schema read
      // above are not caught here and propagate to the caller.
      try
      {
        var bulkCopy = new SqlBulkCopy(connection);
        bulkCopy.DestinationTableName = data.TableName;
        bulkCopy.WriteToServer(data);
        bReturn = true;
      }
      catch
      {

      }

      if(bClosed)
        connection.Close();

      return bReturn;
    }

    /// <summary>
    /// Drops the cached connection without closing or disposing it, so the next read of Connection
    /// creates a new one.
    /// </summary>
    public override void Reset()
    {
      base.Reset();
      m_connection = null;
    }

    /// <summary>
    /// Switches the provider to another catalog on the same server by rebuilding the connection
    /// string. An empty name changes nothing beyond the base call.
    /// </summary>
    public override void ChangeDatabase(string databaseName)
    {
      base.ChangeDatabase(databaseName);
      
      // In attach mode only the base class sees the new name; the connection string and cached
      // connection stay unchanged.
      if (m_isAttached)
        return;

      if (!string.IsNullOrEmpty(databaseName))
      {
        // The new string is built from the stored parts rather than through
        // CreateConnectionString. It always uses plain catalog mode with pooling and a 15 second
        // timeout, and any options are not carried over.
        SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
        builder.DataSource = m_connectionInfo.DataSource;
        builder.InitialCatalog = databaseName;  // only this info makes sense for attached mdf database
        if (!string.IsNullOrEmpty(m_connectionInfo.UserName))
          builder.UserID = m_connectionInfo.UserName;
        if (!string.IsNullOrEmpty(m_connectionInfo.Password))
          builder.Password = m_connectionInfo.Password;
        builder.IntegratedSecurity = m_connectionInfo.IntegratedSecurity;
        builder.PersistSecurityInfo = true;
        builder.ConnectTimeout = 15;
        builder.MultipleActiveResultSets = true;
        builder.Pooling = true;

        m_connectionString = builder.ToString();

        m_connectionInfo.DatabaseName = databaseName;
        m_connectionInfo.ConnectionString = m_connectionString;
        // The old connection still points at the previous catalog, so it is closed and disposed.
        // The next read of Connection then creates one from the new string.
        if (m_connection != null)
        {
          if (m_connection.State != ConnectionState.Closed)
            m_connection.Close();
          m_connection.Dispose();
          m_connection = null;
        }
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && m_connection != null)
      {
        if (m_connection.State != ConnectionState.Closed)
        {
          // A failing Close is ignored, so that Dispose and the base cleanup still run.
          try
          {
            m_connection.Close();
          }
          catch (Exception)
          {
          }
        }
        m_connection.Dispose();
      }
      m_connection = null;

      base.Dispose(disposing);
    }

    /// <summary>
    /// Probes the server on a separate connection and records the server version, schema,
    /// workstation, data folder and the outcome in m_connectionInfo and m_checkState.
    /// </summary>
    public override void CheckConnection()
    {
      base.CheckConnection();

      // Clears the results of any earlier check, so a failure leaves no stale server data behind.
      m_connectionInfo.ServerVersion = "";
      m_connectionInfo.ServerSchema = null;
      m_connectionInfo.ServerDataFolder = null;
      m_connectionInfo.Workstation = "";
      m_connectionInfo.ConnectionState = ConnectionState.Closed;
      m_connectionInfo.ServerError = null;

      try
      {
        string connectionString;
        // A non-zero provider timeout is applied as the Connect Timeout part of the string for
        // this probe only; m_connectionString itself is not changed.
        if (m_providerTimeout != 0)
          connectionString = Data.SetPartFromConnectionString(m_connectionString, "Connect Timeout=", m_providerTimeout.ToString());
        else
          connectionString = m_connectionString;

        // Uses its own connection rather than m_connection, so the cached connection's state is
        // untouched.
        SqlConnection connection = new SqlConnection(connectionString);
        connection.Open();
        m_connectionInfo.ServerVersion = connection.ServerVersion;
        m_connectionInfo.ServerSchema = connection.GetSchema();
        m_connectionInfo.Workstation = connection.WorkstationId;
        m_connectionInfo.ConnectionState = connection.State;
        Thread.Sleep (100);
        try
        {
          SqlCommand command = connection.CreateCommand ();
          command.CommandType = CommandType.Text;
          // The folder of master's data file is taken as the server data folder; for example,
          // X:\Data\master.mdf gives X:\Data.
          command.CommandText = "SELECT [filename] FROM master.sys.sysdatabases WHERE [name] = 'master'";
          object dataFile = command.ExecuteScalar ();
          if (dataFile != null)
            m_connectionInfo.ServerDataFolder = Path.GetDirectoryName (dataFile.ToString ());
        }
        catch (Exception E)
        {
          // Only a failure of this query lands here; the connection itself had opened.
          m_connectionInfo.ServerError = E;
          m_checkState = CheckStateType.CannotRead;
        }
        m_connectionInfo.ConnectionState = connection.State;
        connection.Close ();
        m_checkState = CheckStateType.Successful;
      }
      catch (Exception E)
      {
        // A failure to open the connection is recorded here, with the exception kept in
        // ServerError.
        m_connectionInfo.ServerError = E;
        m_checkState = CheckStateType.CannotConnect;
      }
    }

    /// <summary>
    /// Creates a database through a connection of its own and returns true on success, or false
    /// with the exception in error.
    /// </summary>
    public static bool CreateDatabase(string dataSource, string databaseName, string onFolder, string userName, string password, out Exception error)
    {
      string className = Data.AssemblyInfo[0] + ".MSSQL.ConnectionProvider";
      Logging.FunctionEntry(className, nameof(CreateDatabase));
      error = null;

      // Brackets in the name are doubled so it stays a single identifier; for example, a]b becomes
      // [a]]b].
      string sql = "CREATE DATABASE [" + QuoteName(databaseName) + "]";
      SqlConnection connection = null;
      try
      {
        // Without a folder the server chooses where the files go. With one, both files are set
        // explicitly: folder D:\Db and name Sales give D:\Db\Sales.mdf and D:\Db\Sales_log.ldf,
        // with a 20 MB data file and 10% growth.
        if(!string.IsNullOrEmpty(onFolder))
        {
          string file = Path.Combine(onFolder, databaseName);
          sql += " ON (NAME = N'" + QuoteLiteral(databaseName) +"', FILENAME = N'" + QuoteLiteral(file) + ".mdf', SIZE = 20, FILEGROWTH = 10%)";
          sql += " LOG ON (NAME = N'" + QuoteLiteral(databaseName) + "_log', FILENAME = N'" + QuoteLiteral(file) + ("_log.ldf', FILEGROWTH = 10%)");
        }
        var sqc = new SqlConnectionStringBuilder ();
        sqc.DataSource = dataSource;
        // No catalog is set, so the statement runs in the login's default database. An empty
        // userName switches to integrated security, while the user and password fields are still
        // filled with built-in defaults.
        sqc.UserID = string.IsNullOrEmpty (userName) ? "wincan" : userName;
        sqc.Password = string.IsNullOrEmpty (password) ? "wincan" : password;
        sqc.IntegratedSecurity = string.IsNullOrEmpty (userName);
        sqc.PersistSecurityInfo = true;
        sqc.ConnectTimeout = 1500;
        connection = new SqlConnection (sqc.ToString ());
        connection.Open();
        using (SqlCommand command = connection.CreateCommand())
        {
          command.CommandType = CommandType.Text;
          command.CommandText = sql;
          command.ExecuteNonQuery();
        }
        return true;
      }
      catch (Exception E)
      {
        error = E;
        // The exception reaches the caller through the out parameter; the object returned by
        // GenerateError is discarded rather than thrown.
        Data.GenerateError(className, nameof(CreateDatabase), DataErrors.CannotCreateDatabase, E, sql);
      }
      finally
      {
        // The connection is closed and disposed whether or not the statement succeeded.
        if (connection != null)
        {
          if (connection.State != ConnectionState.Closed)
            connection.Close();
          connection.Dispose();
        }
        Logging.FunctionExit(className, nameof(CreateDatabase));
      }
      return false;
    }

    /// <summary>
    /// Drops a database and then deletes its data and log files, returning true on success or false
    /// with the exception in error.
    /// </summary>
    public static bool DropDatabase(string dataSource, string databaseName, string userName, string password, out Exception error)
    {
      var className = Data.AssemblyInfo[0] + ".MSSQL.ConnectionProvider";
      Logging.FunctionEntry(className, nameof(DropDatabase));
      error = null;

      // The file path is looked up before the drop, because the catalog entry is gone afterwards.
      string sqlDataFileName = "SELECT physical_name FROM sys.master_files where name = @name";
      string sqlOffline      = "ALTER DATABASE [" + QuoteName(databaseName) + "] SET OFFLINE WITH ROLLBACK IMMEDIATE";
      string sqlDrop         = "DROP DATABASE [" + QuoteName(databaseName) + "]";
      SqlConnection connection = null;
      try
      {
        var sqc = new SqlConnectionStringBuilder ();
        sqc.DataSource = dataSource;
        sqc.UserID = string.IsNullOrEmpty (userName) ? "wincan" : userName;
        sqc.Password = string.IsNullOrEmpty (password) ? "wincan" : password;
        sqc.IntegratedSecurity = string.IsNullOrEmpty (userName);
        sqc.PersistSecurityInfo = true;
        sqc.ConnectTimeout = 1500;
        connection = new SqlConnection (sqc.ToString ());
        connection.Open ();
        SqlCommand command = connection.CreateCommand();
        command.CommandType = CommandType.Text;
        command.CommandText = sqlDataFileName;
        // This lookup is parameterized. A null name is sent as an empty string, which finds no row
        // and leaves mdf empty.
        command.Parameters.AddWithValue("@name", databaseName ?? "");
        string mdf = command.ExecuteScalar()?.ToString() ?? "";
        command.Parameters.Clear();
        // Taking the database offline with an immediate rollback ends other sessions, so they
        // cannot block the drop.
        command.CommandText = sqlOffline;
        command.ExecuteNonQuery();
        command.CommandText = sqlDrop;
        command.ExecuteNonQuery();
        // Dropping an offline database leaves its files on disk, so they are deleted here. The log
        // path comes from a naming rule: D:\Db\Sales.mdf gives D:\Db\Sales_log.ldf.
        if(!string.IsNullOrEmpty(mdf))
        {
          // The path reported by the server is deleted from this process, so the files are reached
          // only if that path is accessible here.
          CoreLib.DeleteFile(mdf);
          string dir = Path.GetDirectoryName(mdf);
          string fname = Path.GetFileNameWithoutExtension(mdf);
          CoreLib.DeleteFile(Path.Combine(dir, fname + "_log.ldf"));
        }
        return true;
      }
      catch (Exception E)
      {
        error = E;
        Data.GenerateError(className, nameof(DropDatabase), DataErrors.CannotCreateDatabase, E, sqlOffline + "/"+sqlDrop);
      }
      finally
      {
        if(connection!=null)
          connection.Close();
        Logging.FunctionExit(className, nameof(DropDatabase));
      }
      return false;
    }

    /// <summary>
    /// Renames a database together with its physical and logical file names, using detach, a shell
    /// rename and re-attach. Returns true on success, or false with the exception in error.
    /// </summary>
    public static bool RenameDatabase(string dataSource, string oldName, string newName, string userName, string password, out Exception error)
    {
      var className = Data.AssemblyInfo[0] + ".MSSQL.ConnectionProvider";
      Logging.FunctionEntry(className, nameof(RenameDatabase));
      error = null;

      // Reads the old database's data file path. Its directory is taken to hold both files, named
      // after oldName.
      string sqlFileName = "SELECT [filename] FROM master.sys.sysdatabases WHERE [name] = '%OLDNAME%'";
      // The batch forces single-user mode so no session holds the files, detaches the database so
      // the files survive, renames both files through the command shell, and attaches them under
      // the new name. It then renames the logical files, which must be called oldName and
      // oldName_log, and reopens the database to all users.
      string sqlRenameNDDetach =
        "USE [master]\n"
      + "ALTER DATABASE [%OLDNAME%] SET SINGLE_USER WITH ROLLBACK IMMEDIATE\n"
      + "EXEC sp_detach_db '%OLDNAME%'\n" // Detach! Do NOT DROP DATABASE!
      + "EXEC xp_cmdshell 'rename \"%OLDFILE%\" \"%NEWNAME%.MDF\"'\n"
      + "EXEC xp_cmdshell 'rename \"%OLDLOGFILE%\" \"%NEWNAME%_log.LDF\"'\n"
      + "CREATE DATABASE [%NEWNAME%] ON (FILENAME = N'%NEWFILE%'), (FILENAME = N'%NEWLOGFILE%') FOR ATTACH\n"
      + "ALTER DATABASE [%NEWNAME%] MODIFY FILE (NAME = N'%OLDNAME%', NEWNAME = N'%NEWNAME%')\n"
      + "ALTER DATABASE [%NEWNAME%] MODIFY FILE (NAME = N'%OLDNAME%_log', NEWNAME = N'%NEWNAME%_log')\n"
      + "ALTER DATABASE [%NEWNAME%] SET MULTI_USER WITH ROLLBACK IMMEDIATE\n";
      SqlConnection connection = null;
      bool cmdShellEnabled = false;
      try
      {
        // The names are inserted unescaped into brackets, quotes, shell arguments and %...%
        // placeholders, so names containing those characters are refused. A null name passes this
        // check.
        if (!IsSafeDatabaseName(oldName) || !IsSafeDatabaseName(newName))
          throw new Exception("The database name contains invalid characters!");
        var sqc = new SqlConnectionStringBuilder ();
        sqc.DataSource = dataSource;
        sqc.UserID = string.IsNullOrEmpty (userName) ? "wincan" : userName;
        sqc.Password = string.IsNullOrEmpty (password) ? "wincan" : password;
        sqc.IntegratedSecurity = string.IsNullOrEmpty (userName);
        sqc.PersistSecurityInfo = true;
        sqc.ConnectTimeout = 1500;
        connection = new SqlConnection (sqc.ToString ());
        connection.Open ();
        SqlCommand command = connection.CreateCommand();
        command.CommandType = CommandType.Text;
        command.CommandText = sqlFileName.Replace("%OLDNAME%", oldName);
        object dpath = command.ExecuteScalar();
        if(dpath==null)
          throw new Exception("Cannot read the server file location!");
        string path = Path.GetDirectoryName(dpath.ToString());
        // xp_cmdshell is needed both by ExistsFile and by the rename lines. cmdShellEnabled
        // records that it has to be switched off again.
        ConfigureCmdShell(connection, 1);
        cmdShellEnabled = true;
        // Example: folder D:\Db, oldName A and newName B give D:\Db\A.MDF, D:\Db\B.MDF,
        // D:\Db\A_log.LDF and D:\Db\B_log.LDF.
        string oldFile = Path.Combine(path?.ToString() ?? "", oldName + ".MDF");
        string newFile = Path.Combine(path?.ToString() ?? "", newName + ".MDF");
        string oldLogFile = Path.Combine(path?.ToString() ?? "", oldName + "_log.LDF");
        string newLogFile = Path.Combine(path?.ToString() ?? "", newName + "_log.LDF");
        // Existing target files are refused before anything is detached.
        if (ExistsFile(connection, newFile))
          throw new Exception("The database data file exists already!");
        if (ExistsFile(connection, newLogFile))
          throw new Exception("The database log file exists already!");
        // Each placeholder is replaced in turn. Because names cannot contain '%', an inserted name
        // cannot form a placeholder that a later Replace would act on.
        command.CommandText = sqlRenameNDDetach
          .Replace("%OLDNAME%", oldName)
          .Replace("%NEWNAME%", newName)
          .Replace("%OLDFILE%", oldFile)
          .Replace("%NEWFILE%", newFile)
          .Replace("%OLDLOGFILE%", oldLogFile)
          .Replace("%NEWLOGFILE%", newLogFile);
        command.ExecuteNonQuery();
        // Switched off here only after the whole batch has succeeded; on failure the catch block
        // switches it off.
        ConfigureCmdShell(connection, 0);
        cmdShellEnabled = false;
        return true;
      }
      catch (Exception E)
      {
        error = E;
        // The command shell enabled above is disabled again, whichever step failed.
        if (cmdShellEnabled)
        {
          try
          {
            ConfigureCmdShell(connection, 0);
          }
          catch (Exception)
          {
          }
        }
        Data.GenerateError(className, nameof(RenameDatabase), DataErrors.CannotCreateDatabase, E, sqlRenameNDDetach);
      }
      finally
      {
        if(connection!=null)
          connection.Close();
        Logging.FunctionExit(className, nameof(RenameDatabase));
      }
      return false;
    }

    /// <summary>
    /// Runs a query on the shared connection and returns the first column of the first row, or null
    /// when there is no value or an error occurs.
    /// </summary>
    public override object ExecuteScalar(string query, out Exception error)
    {
      base.ExecuteScalar(query, out error);
      
      object retVal = null;
      try
      {
        // Reading Connection creates the cached connection if needed, which is why m_connection
        // can be used directly afterwards. The connection opened here is left open for later
        // calls.
        if(Connection.State != ConnectionState.Open)
          m_connection.Open();

        SqlCommand command = new SqlCommand(query, m_connection);
        command.CommandType = CommandType.Text;
        retVal = command.ExecuteScalar();
        // DBNull becomes null, so callers such as ExistSqlUpdate only need to test for null.
        if(retVal == DBNull.Value)
          retVal = null;
      }
      catch (Exception E)
      {
        error = E;
      }

      return retVal;
    }

    /// <summary>
    /// Runs a statement on the shared connection and returns the affected row count, 0 when there
    /// is no count, or -1 on failure with the exception in error.
    /// </summary>
    public override int ExecuteCommand(string command, out Exception error)
    {
      base.ExecuteCommand(command, out error);
      
      int result = 0;
      try
      {
        if(Connection.State != ConnectionState.Open)
          m_connection.Open();

        SqlCommand sqlCommand = new SqlCommand(command, m_connection);
        sqlCommand.CommandType = CommandType.Text;
        result = sqlCommand.ExecuteNonQuery();
        // ExecuteNonQuery reports -1 for statements without a row count, such as BACKUP or DDL.
        // Mapping that to 0 leaves -1 meaning failure only: an UPDATE of 3 rows gives 3, a BACKUP
        // gives 0 and an exception gives -1.
        if(result == -1)
          result = 0;
      }
      catch (Exception E)
      {
        error = E;
        result = -1;
      }

      return result;
    }

    public override bool BackupTo(string filePath, string description, out Exception error)
    {
      var className = Data.AssemblyInfo[0] + ".MSSQL.ConnectionProvider";
      Logging.FunctionEntry(className, nameof(BackupTo));
      error = null;

      string databaseName = m_connectionInfo.DatabaseName;
      // COPY_ONLY keeps this backup out of the regular backup sequence, INIT overwrites the backup
      // sets already in the file, and CONTINUE_AFTER_ERROR keeps going past checksum errors.
      var sql = "BACKUP DATABASE [" 
      	+ QuoteName(m_connectionInfo.DatabaseName) 
      	+ "] TO DISK = N'" + QuoteLiteral(filePath) 
      	+ "' WITH DESCRIPTION = N'" + QuoteLiteral(description) 
      	+ "', COPY_ONLY, NOFORMAT, INIT, NAME = N'" + QuoteLiteral(databaseName) + "-Full Database Backup', SKIP, NOREWIND, NOUNLOAD, CONTINUE_AFTER_ERROR";
      try
      {
        // A BACKUP succeeds with 0 (the mapped -1). A result of -1 means ExecuteCommand failed and
        // error already holds its exception.
        if(ExecuteCommand(sql, out error) == 0)
          return true;
      }
      catch (Exception E)
      {
        error = E;
        // Only exceptions raised outside ExecuteCommand get here, since that method catches its
        // own.
        Data.GenerateError(className, nameof(BackupTo), 12, E, sql);
      }
      finally
      {
        Logging.FunctionExit(className, nameof(BackupTo));
      }
      return false;
    }

    /// <summary>
    /// Returns the physical file path that sys.master_files lists for the given logical file name,
    /// or null with any exception in error.
    /// </summary>
    public override string FileLocation(string databaseName, out Exception error)
    {
      error = null;
      string retVal = null;
      SqlDataReader reader = null;
      try
      {
        string query = "SELECT physical_name FROM sys.master_files where name = @name";
        if(Connection.State != ConnectionState.Open)
          m_connection.Open();

        SqlCommand command = new SqlCommand(query, m_connection);
        command.CommandType = CommandType.Text;
        // A null name is sent as an empty string.
        command.Parameters.AddWithValue("@name", databaseName ?? "");
        reader = command.ExecuteReader();
        // If several rows match, the last one read wins; no rows leave the result null.
        while(reader.Read())
        {
          retVal = reader.GetString(0);
        }
      }
      catch (Exception E)
      {
        error = E;
      }
      finally
      {
        if(reader != null)
          reader.Close();
      }

      return retVal;
    }
    
    /// <summary>
    /// Asks the server's command shell whether a path exists, so the check runs on the server's
    /// file system and needs xp_cmdshell enabled. The echo prints TRUE for an existing file;
    /// otherwise the first output row is NULL and the result is false.
    /// </summary>
    public static bool ExistsFile(SqlConnection connection, string file)
    {
      try
      {
        SqlCommand command = connection.CreateCommand();
        command.CommandType = CommandType.Text;
        command.CommandText = 
            "USE [master]\n"
          + "EXEC xp_cmdshell 'if exist \"" + QuoteLiteral(file) + "\" echo TRUE'\n";
        if(command.ExecuteScalar() == DBNull.Value)
          return false;
        return true;
      }
      catch (Exception E)
      {
        throw E;
      }
    }

    /// <summary>
    /// Only a failed command (-1) gives false; an update that matches no row still returns true.
    /// The date is written through ToSqlDate and the timestamp is the local current time.
    /// </summary>
    public override bool UpdateVersion(string versionTable, Guid versionKey, string updateVersion, DateTime updateDateTime, out Exception error)
    {
      error = null;
      string  sql = @"UPDATE [" + QuoteName(versionTable) + @"] "
              + @" SET [VER_Version] = '" + QuoteLiteral(updateVersion) + @"',"
              + @"      [VER_Date] = '" + updateDateTime.ToSqlDate() + @"',"
              + @"      [VER_TimeStamp] = '" + DateTime.Now.ToSqlDateTime() + @"' "
              + @" WHERE ([VER_PK] = '" + versionKey + @"')";
      
      if(ExecuteCommand(sql, out error) < 0)
        return false;

      return true;
    }

    /// <summary>
    /// A row with the tag gives true. No row and a query error both yield null, and so false.
    /// </summary>
    public override bool ExistSqlUpdate(string logTable, Guid logTag)
    {
      string sql = "SELECT TOP 1 [L_Reference_REF] FROM [" + QuoteName(logTable) + "] WHERE [L_Reference_REF] = '" + logTag + "'";

      Exception error;
      if(ExecuteScalar(sql, out error) != null)
        return true;

      return false;
    }

    /// <summary>
    /// Records a finished SQL update by inserting a log row with a new key, the tag as reference
    /// and type SQL-UPD; ExistSqlUpdate later looks for that tag. Only a failed insert gives false.
    /// </summary>
    public override bool CloseSqlUpdate(string logTable, Guid logTag, string logKey, string logDescr, string logVersion, string logSql)
    {
      string  sql = @"INSERT INTO [" + QuoteName(logTable) + @"] ([L_PK], [L_Reference_REF], [L_Key], [L_Type], [L_DateTime], [L_Appendix], [L_Version], [L_Memo]) "
                  + @"VALUES ('" + Guid.NewGuid() + @"', '" + logTag + @"', '" + QuoteLiteral(logKey) + @"', 'SQL-UPD', '" + DateTime.Now.ToSqlDate() + @"', '" + QuoteLiteral(logDescr) + @"', '" + QuoteLiteral(logVersion) + @"', '" + QuoteLiteral(logSql) + @"')";

      Exception error;
      if(ExecuteCommand(sql, out error) < 0)
        return false;

      return true;
    }
    #endregion

    #region Private method
    /// <summary>
    /// onOff 1 enables xp_cmdshell and 0 disables it. 'show advanced options' has to be on before
    /// that setting can change, and RECONFIGURE applies the new value; advanced options stay shown
    /// afterwards.
    /// </summary>
    private static void ConfigureCmdShell(SqlConnection connection, int onOff)
    {
      try
      {
        SqlCommand command = connection.CreateCommand();
        command.CommandType = CommandType.Text;
        command.CommandText =
              "USE [master]\n"
            + "EXEC sp_configure 'show advanced options', 1;\n"
            + "EXEC sp_configure 'xp_cmdshell', " + onOff.ToString() + ";\n"
            + "RECONFIGURE\n";
        command.ExecuteNonQuery();
      }
      catch (Exception E)
      {
        throw E;
      }
    }

    /// <summary>
    /// Doubles single quotes for use inside a string literal, so O'Hara becomes O''Hara. A null
    /// value passes through as null.
    /// </summary>
    private static string QuoteLiteral(string value)
    {
      return value?.Replace("'", "''");
    }

    /// <summary>
    /// Doubles closing brackets for use inside [...], so a]b becomes a]]b. A null value passes
    /// through as null.
    /// </summary>
    private static string QuoteName(string value)
    {
      return value?.Replace("]", "]]");
    }

    private static bool IsSafeDatabaseName(string name)
    {
      return name == null || name.IndexOfAny(new[] { '\'', '"', ']', '%' }) < 0;
    }

    /// <summary>
    /// Masks password values for error messages: "Server=x;Password=abc" becomes
    /// "Server=x;Password=*****". The key keeps its original case, and pwd = abc becomes pwd=*****.
    /// </summary>
    private static string HidePassword(string connectionString)
    {
      if (connectionString == null)
        return null;
      return Regex.Replace(connectionString, @"(password|pwd)\s*=[^;]*", "$1=*****", RegexOptions.IgnoreCase);
    }
    #endregion

    #region Protected method
    /// <summary>
    /// Reports this class's type, even for instances of a derived class.
    /// </summary>
    public override Type GetType()
    {
      return typeof (ConnectionProvider);
    }
    #endregion
    /// <summary>
    /// Create a command out of the field mapping and the data reader source
    /// </summary>
    public override DbCommand CreateInsertCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null)
    {
      // Uses the cached m_connection as it stands, which is null if Connection was never read. The
      // caller fills in the parameter values and runs the command.
      var command = new SqlCommand();
      command.Connection = m_connection;
      command.CommandType = CommandType.Text;
      SqlDbType dbtype;
      string fields = null;
      string values = null;
 
      // Fields with a negative Index are not mapped and are skipped.
      var filteredFields = from r in fieldMapping where r.Value.Index >= 0 select r;
      foreach (var field in filteredFields)
      {
        dbtype = SqlDbType.NVarChar; // default
        // Type must not be null because it is upper-cased. The match ignores case, so guid and
        // Guid both count as GUID, and names not listed keep NVarChar.
        switch (field.Value.Type.ToUpperInvariant())
        {
          case "REC_GUID":
          case "GUID":
            dbtype = SqlDbType.UniqueIdentifier;
            break;
          case "DECIMAL_TYPE":
          case "SYS_TYPE":
          case "DECIMAL":
          case "FLOAT":
            dbtype = SqlDbType.Decimal;
            break;
          case "SHAPE_TYPE":
          case "NTEXT":
            dbtype = SqlDbType.NText;
            break;
          case "SORT_TYPE":
          case "INT":
            dbtype = SqlDbType.Int;
            break;
          case "BIGINT":
          case "LONG":
            dbtype = SqlDbType.BigInt;
            break;
          case "SMALLDATETIME":
          case "DATETIME":
            dbtype = SqlDbType.DateTime;
            break;
          case "BIT":
          case "BOOL":
            dbtype = SqlDbType.Bit;
            break;
          case "SONAR_TYPE":
          case "VARBINARY":
            dbtype = SqlDbType.VarBinary;
            break;
          case "BITMASK_TYPE":
          case "CHAR":
            dbtype = SqlDbType.Char;
            break;
        }
        // For example, A (GUID) and B (INT) give INSERT INTO [T] (A, B) VALUES (@A, @B), with a
        // UniqueIdentifier and an Int parameter.
        fields += field.Value.Name + ", ";
        values += "@" + field.Value.Name + ", ";
        var param = CreateParameter(field.Value.Name, (int)dbtype, field.Value.Length);
        command.Parameters.Add(param);
      }
      if (!string.IsNullOrEmpty(fields) && !string.IsNullOrEmpty(values))
      {
        // Removes the trailing ", " left by the loop.
        fields = fields.Substring(0, fields.Length - 2);
        values = values.Substring(0, values.Length - 2);
        command.CommandText = "INSERT INTO [" + table + "] (" + fields + ") VALUES (" + values + ")";
        return command;
      }
      else
      {
        // With no mapped field there is nothing to insert, so null is returned instead of a
        // command.
        return null;
      }
    }
    /// <summary>
    /// Create a command out of the field mapping and the data reader source
    /// </summary>
    public override DbCommand CreateUpdateCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null, string where = null)
    {
      // Select a column adaption class
      var command = new SqlCommand();
      // Uses the cached m_connection as it stands; the caller fills in the parameter values and
      // runs the command.
      command.Connection = m_connection;
      command.CommandType = CommandType.Text;
      SqlDbType dbtype;
      string values = null;

      var filteredFields = from r in fieldMapping where r.Value.Index >= 0 select r;
      foreach (var field in filteredFields)
      {
        dbtype = SqlDbType.NVarChar; // default
        switch (field.Value.Type.ToUpperInvariant())
        {
          case "REC_GUID":
          case "GUID":
            dbtype = SqlDbType.UniqueIdentifier;
            break;
          case "DECIMAL_TYPE":
          case "SYS_TYPE":
          case "DECIMAL":
          case "FLOAT":
            dbtype = SqlDbType.Decimal;
            break;
          case "SHAPE_TYPE":
          case "NTEXT":
            dbtype = SqlDbType.NText;
            break;
          case "SORT_TYPE":
          case "INT":
            dbtype = SqlDbType.Int;
            break;
          case "BIGINT":
          case "LONG":
            dbtype = SqlDbType.BigInt;
            break;
          case "SMALLDATETIME":
          case "DATETIME":
            dbtype = SqlDbType.DateTime;
            break;
          case "BIT":
          case "BOOL":
            dbtype = SqlDbType.Bit;
            break;
          case "SONAR_TYPE":
          case "VARBINARY":
            dbtype = SqlDbType.VarBinary;
            break;
          case "BITMASK_TYPE":
          case "CHAR":
            dbtype = SqlDbType.Char;
            break;
        }
        // For example, A and B give UPDATE [T] SET A=@A, B=@B, followed by WHERE (where) when one
        // is given. Without a where clause every row is updated.
        values += field.Value.Name + "=@" + field.Value.Name + ", ";
        var param = CreateParameter(field.Value.Name, (int)dbtype, field.Value.Length);
        command.Parameters.Add(param);
      }
      if (!string.IsNullOrEmpty(values))
      {
        values = values.Substring(0, values.Length - 2);
        command.CommandText = "UPDATE [" + table + "] SET " + values;
        if (!string.IsNullOrEmpty(where))
        {
          command.CommandText += " WHERE (" + where + ")";
        }
        return command;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// dataType is a SqlDbType value passed as an int. SourceColumn ties the parameter to the field
    /// of the same name, and Size is set only when one is given.
    /// </summary>
    public override DbParameter CreateParameter(string fieldName, int dataType, int? size = null)
    {
      var param = new SqlParameter("@" + fieldName, (SqlDbType)dataType);
      param.SourceColumn = fieldName;
      if (size != null)
      {
        param.Size = size.Value;
      }
      return param;
    }
  } // class ConnectionProvider
} // namespace TORLATIX.Data.MSSQL
