// Cliente SOAP do web service wsNotaFiscal.asmx da Prefeitura de Lençóis Paulista (SOAP 1.1, document/literal, wrapped).
namespace proxy_lencoispaulista
{
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;

    /// <summary>
    /// Calls go through the inherited SoapHttpClientProtocol, which sends SOAP 1.1 to the endpoint
    /// set in the inherited Url property.
    /// </summary>
    [WebServiceBinding(Name = "wsNotaFiscalSoap", Namespace = "http://apl2.lencoispaulista.sp.gov.br/")]
    public class wsNotaFiscal : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://apl2.lencoispaulista.sp.gov.br/GerarNotaFiscal", RequestNamespace = "http://apl2.lencoispaulista.sp.gov.br/", ResponseNamespace = "http://apl2.lencoispaulista.sp.gov.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string GerarNotaFiscal(ref string inscricaoMunicipal, ref string validacao, ref string xml)
        {
            // In the wrapped response, the return value comes first, followed by the ref
            // parameters in declaration order, so indexes 1 to 3 overwrite the caller's three
            // arguments.
            object[] results = this.Invoke("GerarNotaFiscal", new object[] { inscricaoMunicipal, validacao, xml });
            inscricaoMunicipal = (string)results[1];
            validacao = (string)results[2];
            xml = (string)results[3];
            return (string)results[0];
        }

        /// <summary>
        /// All parameters are passed by value, so only the return value at index 0 comes back to
        /// the caller.
        /// </summary>
        [SoapDocumentMethod("http://apl2.lencoispaulista.sp.gov.br/CancelarNotaFiscal", RequestNamespace = "http://apl2.lencoispaulista.sp.gov.br/", ResponseNamespace = "http://apl2.lencoispaulista.sp.gov.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string CancelarNotaFiscal(string inscricao, string validacao, string xml)
        {
            object[] results = this.Invoke("CancelarNotaFiscal", new object[] { inscricao, validacao, xml });
            return (string)results[0];
        }
    }
}
