using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MySqlConnector;

public class clsBaseDatos
{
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

    private static DbCommand comando(DbConnection cxn, string sql)
    {
        cxn.Open();
        DbCommand comando = cxn.CreateCommand();
        comando.CommandText = sql;
        return comando;
    }

    public DataTable datatableBD(string sql)
    {
        DataTable tabla = new DataTable();
        using (DbConnection cxn = cxnBD)
        {
            tabla.Load(comando(cxn, sql).ExecuteReader());
        }
        return tabla;
    }

    public string stringValor(string sql)
    {
        using (DbConnection cxn = cxnBD)
        {
            return Convert.ToString(comando(cxn, sql).ExecuteScalar());
        }
    }

    public bool ejecuta(string sql)
    {
        try
        {
            using (DbConnection cxn = cxnBD)
            {
                comando(cxn, sql).ExecuteNonQuery();
            }
            mensaje = "";
            return true;
        }
        catch (Exception ex)
        {
            mensaje = ex.Message;
            return false;
        }
    }
}
