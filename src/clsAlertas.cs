using Newtonsoft.Json;

/// <summary>Alerta de resurtido que envía una caja en JSON.</summary>
public class clsAlertas
{
    public string Caja { get; set; }
    public string Almacen { get; set; }
    public string Fecha { get; set; }
    public string Hora { get; set; }
    public string Nombre_Ubicacion { get; set; }
    public string Ubicacion { get; set; }

    public clsAlertas(string json)
    {
        JsonConvert.PopulateObject(json, this);
    }
}

/// <summary>Respuesta en JSON de EnvioDeAlerta.</summary>
public class clsRespuesta
{
    public string Codigo { get; set; }
    public string Mensaje { get; set; }
}
