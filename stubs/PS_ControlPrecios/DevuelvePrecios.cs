// Stand-in for the price library PS_ControlPrecios, which can't be had here (see README): it gives the prices of
// an article's unit from its row in tblUndCosPreArt (PRE_UND without taxes, PRE_IVA with them) times the quantity.
// It knows no offers, so the price before the offer is the price with taxes.
using System;
using System.Data;

namespace PS_ControlPrecios
{
    public class DevuelvePrecios
    {
        public decimal PrecioConImpuestos { get; private set; }
        public decimal PrecioSinImpuestos { get; private set; }
        public decimal PrecioAntesDeOferta { get; private set; }

        /// <summary>Looks up the unit's prices through the connection given; the last four arguments are not used here.</summary>
        public void DevuelvePrecio(IDbConnection cxn, ref string precio, string articulo, decimal cantidad, string unidad,
                                   int opcion, decimal importe, bool opcion1, bool opcion2)
        {
            bool abrir = cxn.State != ConnectionState.Open;
            if (abrir)
            {
                cxn.Open();
            }
            try
            {
                IDbCommand comando = cxn.CreateCommand();
                comando.CommandText = "SELECT PRE_UND, PRE_IVA FROM tblUndCosPreArt WHERE COD1_ART = @articulo AND COD_UND = @unidad";
                Parametro(comando, "@articulo", articulo);
                Parametro(comando, "@unidad", unidad);
                PrecioSinImpuestos = 0;
                PrecioConImpuestos = 0;
                using (IDataReader lector = comando.ExecuteReader())
                {
                    if (lector.Read())
                    {
                        PrecioSinImpuestos = Math.Round(Convert.ToDecimal(lector["PRE_UND"]) * cantidad, 2);
                        PrecioConImpuestos = Math.Round(Convert.ToDecimal(lector["PRE_IVA"]) * cantidad, 2);
                    }
                }
                PrecioAntesDeOferta = PrecioConImpuestos;
            }
            finally
            {
                if (abrir)
                {
                    cxn.Close();
                }
            }
        }

        private static void Parametro(IDbCommand comando, string nombre, object valor)
        {
            IDbDataParameter parametro = comando.CreateParameter();
            parametro.ParameterName = nombre;
            parametro.Value = valor;
            comando.Parameters.Add(parametro);
        }
    }
}
