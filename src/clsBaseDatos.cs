/*
 * Wraps database access for the configured engine. cxnBD builds a fresh, unopened MySQL or SQL
 * Server connection, and comando opens it and binds values as @p0, @p1… in argument order.
 * datatableBD, stringValor and ejecuta each run one statement inside a using block that disposes
 * the connection afterwards. The static tipo is shared by all instances, while mensaje belongs to
 * one instance and holds the last error from ejecuta.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySqlConnector;

public class clsBaseDatos
{
    /// <summary>
    /// Read once, when the class is first used. Any value other than exactly "MSSQL", including a
    /// missing key, selects MySQL.
    /// </summary>
    public static string tipo = ConfigurationManager.AppSettings["DataBaseType"];
    public string mensaje = "";

    /// <summary>Una conexión nueva, sin abrir, a la base de datos de Web.config según su tipo (MySQL o MSSQL).</summary>
    public static DbConnection cxnBD
    {
        get
        {
            DbConnection cxn;
            if (tipo == "MSSQL")
            {
                cxn = new SqlConnection(ConfigurationManager.AppSettings["connStringMSSQL"]);
            }
            else
            {
                cxn = new MySqlConnection(ConfigurationManager.AppSettings["connStringMySQL"]);
            }
            return cxn;
        }
    }

    /// <summary>Un comando abierto con el SQL dado; sus valores van como parámetros @p0, @p1...</summary>
    private static DbCommand comando(DbConnection cxn, string sql, params object[] valores)
    {
        // Opens the connection itself, so callers must pass the unopened one that cxnBD returns.
        cxn.Open();
        DbCommand comando = cxn.CreateCommand();
        comando.CommandText = sql;
        for (int i = 0; i < valores.Length; i++)
        {
            DbParameter parametro = comando.CreateParameter();
            parametro.ParameterName = "@p" + i;
            parametro.Value = valores[i];
            comando.Parameters.Add(parametro);
        }
        return comando;
    }

    public DataTable datatableBD(string sql, params object[] valores)
    {
        DataTable tabla = new DataTable();
        using (DbConnection cxn = cxnBD)
        {
            tabla.Load(comando(cxn, sql, valores).ExecuteReader());
        }
        return tabla;
    }

    public string stringValor(string sql)
    {
        using (DbConnection cxn = cxnBD)
        {
            // Convert.ToString turns a null or DBNull result into an empty string, so "no row" and
            // "empty value" look the same here.
            return Convert.ToString(comando(cxn, sql).ExecuteScalar());
        }
    }

    public bool ejecuta(string sql, params object[] valores)
    {
        try
        {
            using (DbConnection cxn = cxnBD)
            {
                comando(cxn, sql, valores).ExecuteNonQuery();
            }
            mensaje = "";
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, from opening to executing, becomes false plus its message instead of
            // propagating; the other two methods let exceptions through.
            mensaje = ex.Message;
            return false;
        }
    }
}
