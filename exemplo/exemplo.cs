// Exemplo que faz a parte do integrador NFS-e: cria o plug-in como IPluginSolucao, lê o envelope Beltaro*Envio
// da operação pedida e imprime a resposta. Roda na cultura pt-BR, na pasta onde está, como o integrador.
// Uso: exemplo urls | exemplo <enviar|enviarsincrono|consultarlote|consultarrps|consultarnfse|cancelar> <envelope.xml> <url>
namespace exemplo
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;

    using nfsecomum;

    public class Program
    {
        /// <summary>
        /// Returns 0 after the chosen operation completes and its response is printed. It returns 1
        /// when any exception escapes, writing only the message to standard error. It returns 2
        /// when the first argument is missing or unknown.
        /// </summary>
        public static int Main(string[] args)
        {
            // Set before the plug-in is created or called, so any culture-sensitive formatting on
            // this thread uses pt-BR; for example, decimal 1.5 formats as "1,5".
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            IPluginSolucao plugin = new plugins.plugin_lencoispaulista();
            string resposta = "";
            try
            {
                // With no arguments the switch falls to the usage message. Operations other than
                // urls read args[1] and args[2] without a length check, so a missing one raises
                // IndexOutOfRangeException, which the catch turns into exit code 1.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "urls":
                        string homologacao = "";
                        // Both strings are filled through ref and printed on two lines, the first
                        // value and then the homologacao value.
                        plugin.RetornaURLs(ref resposta, ref homologacao);
                        resposta = resposta + Environment.NewLine + homologacao;
                        break;
                    case "enviar":
                        // The file named in args[1] is deserialized into the envelope type of this
                        // operation, and args[2] is passed on as given.
                        plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "enviarsincrono":
                        plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], null, 1, 3000, ref resposta);
                        break;
                    case "consultarlote":
                        plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "consultarrps":
                        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "consultarnfse":
                        plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    case "cancelar":
                        plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2], null, ref resposta);
                        break;
                    default:
                        Console.Error.WriteLine("uso: exemplo urls | exemplo <enviar|enviarsincrono|consultarlote|consultarrps|consultarnfse|cancelar> <envelope.xml> <url>");
                        return 2;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // Reached only on success; the response string is printed unchanged, so an empty
            // response prints a blank line.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Deserializes the whole file as T, so the root element must match T's XML root name and
        /// namespace or XmlSerializer throws InvalidOperationException. A missing file throws
        /// FileNotFoundException; both reach Main's catch. The reader is disposed even when
        /// deserialization fails.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (StreamReader sr = new StreamReader(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }
        }
    }
}
