/*
 * Holds one request parameter as a name, a value and a RestSharp ParameterType, all set by the
 * constructor and writable afterwards.
 */
using RestSharp;

namespace BilderConnector.Models.bic
{
    class QuelleParams
    {
        
        public QuelleParams(string bezeichnung_init, string wert_init, ParameterType typ_init)
        {
            bezeichnung = bezeichnung_init;
            wert = wert_init;
            typ = typ_init;
        }

        public string bezeichnung { get; set; }
        public string wert { get; set; }
        public ParameterType typ { get; set; }
    }    
}
