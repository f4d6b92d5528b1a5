// Stand-in do assembly comum do integrador NFS-e (nfsecomum), que não pode ser obtido aqui:
// só o que o plug-in usa — a interface que o integrador chama, o log, a validação por schema e os envelopes Beltaro*Envio.
namespace nfsecomum
{
    using System;
    using System.IO;
    using System.Security.Cryptography.X509Certificates;
    using System.Xml;
    using System.Xml.Serialization;

    using nfsetipos;

    public interface IPluginSolucao
    {
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("integrador_nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + linha + Environment.NewLine);
        }
    }

    public static class ValidadorXml
    {
        // Lança XmlSchemaValidationException com o primeiro erro do schema; retorna se o documento é válido.
        public static void ValidaXML(string targetNamespace, string arquivoXsd, XmlDocument doc)
        {
            doc.Schemas.Add(targetNamespace, arquivoXsd);
            doc.Validate(null);
        }
    }

    public class BeltaroEnviarLoteRpsEnvio
    {
        [XmlElement(Namespace = Abrasf.NS)]
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        public Credenciais Credenciais;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        [XmlElement(Namespace = Abrasf.NS)]
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        [XmlElement(Namespace = Abrasf.NS)]
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        [XmlElement(Namespace = Abrasf.NS)]
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        [XmlElement(Namespace = Abrasf.NS)]
        public CancelarNfseEnvio CancelarNfseEnvio;
        public Credenciais Credenciais;
        public string Ambiente;
    }

    public class ComplementoLote
    {
        [XmlElement("Complemento")]
        public Complemento[] Complemento;
        public tcDadosPrestador DadosPrestador;
    }

    public class Complemento
    {
        public string Nome;
        public string Valor;
    }

    public class Credenciais
    {
        public string Usuario;
    }
}
