/*
 * Adapts the generic NFS-e plugin calls to one municipal web service by turning the incoming lot
 * or cancellation requests into that service's Nota XML, sending them through the wsNotaFiscal
 * proxy and turning the replies back into the generic response types. Each submission takes a
 * per-CNPJ sequence number from a CNPJ.PAS file in the working directory, and that number is
 * raised by one only when the service reports no errors. A successful send writes its result to
 * small text files under the lotes folder, keyed by lot, by RPS and by NFS-e number, and an error
 * reply writes its messages to the lot and RPS files. The lot, RPS and NFS-e consult methods
 * answer from those files alone, and cancellation reads the NFS-e file to get the validation code
 * and emission date. The send must therefore come before any consult or cancellation for the same
 * document.
 */
namespace plugins
{
    using System;
    using System.Xml.Serialization;
    using System.IO;
    using System.Globalization;
    using System.Xml;
    using System.Security.Cryptography.X509Certificates;
    using System.Net.Security;
    using System.Threading;


    using nfsecomum;
    using nfsetipos;
    using nfse_lencoispaulista;
    using nfse_cancelar;
    using proxy_lencoispaulista;
    using System.Web.Services.Protocols;


   /// <summary>
   /// Implements IPluginSolucao. The only instance state is the web service version number, and
   /// everything else is passed in or kept in files relative to the current directory.
   /// </summary>
   public class plugin_lencoispaulista : nfsecomum.IPluginSolucao
    {
      
        /// <summary>
        /// Written to the log at the start of each public operation so that log lines can be
        /// matched to this build.
        /// </summary>
        private const string VERSAO = "v1.1.2 15/05/2015";
        private const string NAMESPACE = "NotaFiscal-Cancelamento.xsd";
        /// <summary>
        /// Copied into the Versao element of both the issue and the cancellation Nota documents.
        /// </summary>
        public decimal VERSAO_WEB_SERVICE = 1.1m;
        /// <summary>
        /// Both endpoints point at the GerarNotaFiscal operation. The cancellation method rewrites
        /// that query string to reach CancelarNotaFiscal, so the URL it receives must keep this
        /// form.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
           
            producao = @"https://apl2.lencoispaulista.sp.gov.br/webservice/wsNotaFiscal.asmx?op=GerarNotaFiscal";
            homologacao = @"https://apl2.lencoispaulista.sp.gov.br/wsteste/wsNotaFiscal.asmx?op=GerarNotaFiscal";
        }

        /// <summary>
        /// Reduces an NFS-e number to the plain integer form used in the lotes file names. A value
        /// longer than 11 characters has its first 7 characters dropped and leading zeros removed,
        /// so "20150000000123" gives "0000123" and then "123". Shorter values are parsed as they
        /// are, and an empty string gives "0".
        /// </summary>
        public string retornaNumeroNfse(string numeroNfse)
        {
            int retorno = 0;

            // The Int64 parse lets the 7-character tail hold values beyond Int32 before the final
            // Int32 parse.
            if (numeroNfse.Trim().Length > 11)
            {
                numeroNfse = Int64.Parse(numeroNfse.Substring(7)).ToString();
            }
            if (numeroNfse != null && numeroNfse != "")
            {
                retorno = Int32.Parse(numeroNfse);
            }

            return retorno.ToString();
            
        }


        /// <summary>
        /// Looks up the access key for a CNPJ in integrador_nfse.xml. It returns "?" when no
        /// entry's first child matches the CNPJ, and "" when the matching entry has no element
        /// after the ninth child.
        /// </summary>
        public static string carregaChave(string cnpj, string AmbienteExecucao)
        {
            string retorno = "?";

            XmlDocument xml = new System.Xml.XmlDocument();
            // The relative path means the file is read from the process's current directory, like
            // the PAS and lotes files.
            xml.Load("integrador_nfse.xml");
             // Skips the document's first node and takes the next sibling as the list of entries,
             // so the file must start with exactly one node before the root element.
             XmlNode n = xml.FirstChild.NextSibling;
            foreach (XmlNode node in n)
            {
                XmlNode node2 = node.FirstChild;
                // The comparison is exact and case-sensitive, so the CNPJ must be formatted
                // exactly as stored in the file.
                if (node2.InnerText.Equals(cnpj))
                {
                    // These two lines move eight siblings forward from the CNPJ node, and the key
                    // is then read from the next one, the tenth child. Adding or removing an
                    // element before it in the configuration file changes which value is returned.
                    node2 = node2.NextSibling.NextSibling.NextSibling.NextSibling;
                    node2 = node2.NextSibling.NextSibling.NextSibling.NextSibling;
                    if (node2.NextSibling != null)
                    {
                        node2 = node2.NextSibling;
                        retorno = node2.InnerText;
                        break;
                    }
                    retorno = "";
                    break;
                }
            }


            return retorno;
        }

        /// <summary>
        /// Starts the sequence for a CNPJ at 1, overwriting any existing file.
        /// </summary>
        public static void criaArquivoPAS(string cnpj)
        {
            string caminhoPAS = CaminhoArquivo(".", cnpj + ".PAS"); 
            StreamWriter sw = new StreamWriter(caminhoPAS);
            sw.WriteLine("1");
            sw.Close();
        }

        /// <summary>
        /// Overwrites the CNPJ's sequence file with the given value. It is called only after a send
        /// or a cancellation succeeds.
        /// </summary>
        public static void gravaPAS(string cnpj, string pas)
        {
            string caminhoPAS = CaminhoArquivo(".", cnpj + ".PAS");
            StreamWriter sw = new StreamWriter(caminhoPAS);
            sw.WriteLine(pas);
            sw.Close();
        }


        /// <summary>
        /// Returns 0 both when the file name is rejected and when the file is missing, empty or not
        /// an integer. Callers treat 0 as meaning that no sequence exists yet.
        /// </summary>
        public static int lePAS(string cnpj)
        {
            int retorno = 0;
            string caminhoPAS;
            try
            {
                // CaminhoArquivo throws for a CNPJ that would resolve outside the current
                // directory, and that case is reported as 0 instead.
                caminhoPAS = CaminhoArquivo(".", cnpj + ".PAS");
            }
            catch
            {
                return retorno;
            }
            try
            {
                // Reading the file while another process writes it can throw, and that failure is
                // also turned into 0 by the catch below.
                StreamReader sr = new StreamReader(caminhoPAS);
                retorno = Int32.Parse(sr.ReadLine().Trim());
                sr.Close();
            }
            catch
            {
                return retorno;
            }
            return retorno;
        }

         /// <summary>
         /// Returns the current sequence number as a string, creating the file with 1 on first use.
         /// The file is not incremented here, so two sends for the same CNPJ before either succeeds
         /// get the same number.
         /// </summary>
         public static string buscaPASSequencial(string cnpj)
        {
            int retorno = lePAS(cnpj);
            // A file holding 0 is also treated as missing and reset to 1.
            if (retorno == 0)
            {
                criaArquivoPAS(cnpj);
                retorno = lePAS(cnpj);
            }
            else
            {
                return retorno.ToString();
            }
            
            return retorno.ToString();

        }

        /// <summary>
        /// Resolves a file name inside a folder and throws ArgumentException when the result falls
        /// outside it. For example, folder "lotes" with name "../x" resolves to the parent
        /// directory and is rejected. The prefix test ignores case.
        /// </summary>
        private static string CaminhoArquivo(string pasta, string nome)
        {
            string baseDir = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string caminho = Path.GetFullPath(Path.Combine(pasta, nome));
            // The trailing separator on baseDir stops a sibling folder such as "lotes2" from
            // passing the prefix test for "lotes".
            if (!caminho.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Nome de arquivo inválido: " + nome);
            }
            return caminho;
        }

        /// <summary>
        /// Accepts the server certificate only when the SSL policy reports no errors, and logs the
        /// certificate name first.
        /// </summary>
        private static bool ValidaCertificado(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends one RPS to the issue operation and returns the reply as a serialized
        /// EnviarLoteRpsResposta. Along the way it writes the lotes files and, on success, advances
        /// the PAS sequence. The certificate parameter is not used to sign or authenticate the
        /// request.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            string numeroPAS = "";
            Log.WriteLine("plugin_lencoispaulista BeltaroEnviarLoteRps " + VERSAO);

            nfse_lencoispaulista.Nota nota =  ConverteEnviarLoteRpsEnvio(envio,ref numeroPAS);

            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            // Serializes into a memory stream and decodes the bytes as UTF-8. The resulting string
            // is both validated and sent as the payload.
            System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_lencoispaulista.Nota));
            mySerializer.Serialize(stream, nota);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string conv = System.Text.Encoding.UTF8.GetString(buffer);
            
            Log.WriteLine("ENVIO convertido\r\n" + conv);
            
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();

            doc.LoadXml(conv);
            // Validation against the local schema runs before any network call, so an invalid
            // conversion fails without reaching the service or touching the PAS counter.
            ValidadorXml.ValidaXML("NotaFiscal.xsd", "nfse_lencoispaulista.xsd", doc);
            string chave = "<nao cadastrado no configurador>";


            // The key sent to the service comes from the complement named ChaveConfigurador. When
            // there are several, the last one wins, and when none is present the placeholder text
            // is sent as the key.
            if(envio.ComplementoLote != null)
            {
                for (int i = 0; i < envio.ComplementoLote.Complemento.Length; i++)
                {
                    if (envio.ComplementoLote.Complemento[i].Nome == "ChaveConfigurador")
                    {
                        chave = envio.ComplementoLote.Complemento[i].Valor;
                        Log.WriteLine("hash: recebido");
                    }
                }
            }
           
            else
            {
                Log.WriteLine("ERRO: configurador/webservice desatualizado - não está recepcionando o ComplementoLote.Complemento.ChaveConfigurador: "+ chave);
            }

            // The proxy is created for each call and pointed at the URL the caller passes in, so
            // production and homologation differ only by that URL.
            proxy_lencoispaulista.wsNotaFiscal p = new proxy_lencoispaulista.wsNotaFiscal();
            p.Url = url;
            // ServicePointManager holds a process-wide callback, so this assignment also governs
            // every other HTTPS connection the process makes after it.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            string login = envio.Credenciais.Usuario;

            // All three arguments are passed by reference because of the proxy's signature. The
            // service's answer is the return value.
            string resp = p.GerarNotaFiscal(ref login, ref chave, ref conv);

            Log.WriteLine("RESPOSTA\r\n" + resp);

            // Parsing here throws on a malformed reply before any lotes file is created or the PAS
            // counter is changed.
            doc.LoadXml(resp);
            EnviarLoteRpsResposta r = ConverteEnviarLoteRpsResposta(envio.EnviarLoteRpsEnvio, resp, numeroPAS);

            stream = new System.IO.MemoryStream(512000);
            mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(EnviarLoteRpsResposta));
            mySerializer.Serialize(stream, r);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            buffer = new byte[stream.Length]; 
            stream.Read(buffer, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(buffer);
            Log.WriteLine("RESPOSTA\r\n" + resposta);
        }

        /// <summary>
        /// Sends the RPS and then answers in the lot consult format. The consult reads the local
        /// file written by the send and does not query the service again.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado,int tentativas,int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_lencoispaulista BeltaroEnviarLoteRpsSincrono " + VERSAO);

            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

            // A reply without Protocolo is an error reply. Renaming its root element makes it look
            // like a consult answer, and the method returns without consulting.
            if (!resposta.Contains("<Protocolo>"))
            {
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
                return;
            }

            //parâmetro da consulta
            int inicio = resposta.IndexOf("<Protocolo>") + 11;
            // The opening tag "<Protocolo>" is 11 characters long, so the start index points at
            // the first character of its content. For "<Protocolo>A.15</Protocolo>" the extracted
            // value is "A.15", the series-and-number protocol built by
            // ConverteEnviarLoteRpsResposta.
            int fim = resposta.IndexOf("</Protocolo>");
            string prot = resposta.Substring(inicio, (fim - inicio));
            // Builds a lot consult request carrying the provider's CNPJ, municipal registration
            // and the extracted protocol. The consult method uses the CNPJ and protocol to name
            // the file it reads.
            BeltaroConsultarLoteRpsEnvio e = new BeltaroConsultarLoteRpsEnvio();
            e.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
            e.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
            e.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
            e.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item; 
            e.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName; 
            e.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal; 
            e.ConsultarLoteRpsEnvio.Protocolo = prot;

            // Waits a fixed three seconds before consulting.
            System.Threading.Thread.Sleep(3000);
            
            BeltaroConsultarLoteRps(e, url, certificado, ref resposta);
        }

        /// <summary>
        /// Answers a lot consult from lotes/CNPJ.Protocolo without any web service call. With the
        /// protocol produced by the send, this resolves to the RPS file, whose name is also
        /// CNPJ.series.number. A missing file throws from the StreamReader.
        /// </summary>
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lencoispaulista BeltaroConsultarLoteRps " + VERSAO);

            string chave = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;

            StreamReader sr = new StreamReader(CaminhoArquivo("lotes", chave));
            string compara = sr.ReadLine();
            // The first line is either "ERRO.n", followed by n groups of code, message and
            // correction lines, or "OK", followed by the NFS-e number, emission date, validation
            // code and "series.number".
            if (compara.Contains("ERRO."))
            {

                // Substring(5) drops the "ERRO." prefix, so "ERRO.2" gives 2 and makes the loop
                // read two groups of three lines.
                int qtnErros = Int32.Parse(compara.Substring(5));
                resposta = "<ConsultarLoteRpsResposta><ListaMensagemRetorno>";
                for (int i = 0; i < qtnErros; i++)
                {
                    string cod = sr.ReadLine();
                    string msg = sr.ReadLine();
                    string correcao = sr.ReadLine();
                    resposta = resposta + "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + msg + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                }
                sr.Close();

                resposta = resposta + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";

                return;
            }


            // In the success layout, the "OK" line has already been consumed by the read above.
            string nfse = sr.ReadLine();
            string emissao = sr.ReadLine();
            string validacao = sr.ReadLine();
            string serieNumero = sr.ReadLine();
            sr.Close();
            // "A.15" splits into series "A" and number "15". A value without a dot makes partes[1]
            // throw.
            string[] partes = serieNumero.Split('.');
            string serie = partes[0];
            string numero = partes[1];
            // The XML is built by string concatenation, so file content is inserted without
            // escaping. Both DataEmissao elements come from the same stored emission date,
            // converted by FormataDataRetorno.
            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                     + "<Situacao>4</Situacao>"
                     + "<ListaNfse>"
                     + "<CompNfse>"
                     + "<Nfse>"
                     + "<InfNfse>"
                     + "<Numero>" + nfse + "</Numero>"
                     + "<CodigoVerificacao>" + validacao + "</CodigoVerificacao>"
                     + "<DataEmissao>" + FormataDataRetorno(emissao) + "</DataEmissao>"
                     + "<DeclaracaoPrestacaoServico>"
                     + "<InfDeclaracaoPrestacaoServico>"
                     + "<Rps>"
                     + "<IdentificacaoRps>"
                     + "<Numero>" + numero + "</Numero>"
                     + "<Serie>" + serie + "</Serie>"
                     + "<Tipo>1</Tipo>"
                     + "</IdentificacaoRps>"
                     + "<DataEmissao>" + FormataDataRetorno(emissao) + "</DataEmissao>"
                     + " <Status>0</Status>"
                     + "</Rps>"
                     + "</InfDeclaracaoPrestacaoServico>"
                     + "</DeclaracaoPrestacaoServico>"
                     + "</InfNfse>"
                     + "</Nfse>"
                     + "</CompNfse>"
                     + "</ListaNfse>"
                     + "</ConsultarLoteRpsResposta>";
        }



         /// <summary>
         /// Answers an RPS consult from lotes/CNPJ.series.number, using the same file layout and
         /// response shape as the lot consult.
         /// </summary>
         public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lencoispaulista BeltaroConsultarNfseRps " + VERSAO);
            // The number goes through Convert.ToInt32 so that " 0015" becomes 15, the same form
            // ConverteEnviarLoteRpsResposta uses when naming the file. Otherwise the padded text
            // would point to a file that does not exist.
            int numeroRps = System.Convert.ToInt32(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.Trim());

           
            string chave = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." + numeroRps.ToString();

            StreamReader sr = new StreamReader(CaminhoArquivo("lotes", chave));
            string compara = sr.ReadLine();
            if (compara.Contains("ERRO."))
            {

                int qtnErros = Int32.Parse(compara.Substring(5));
                resposta = "<ConsultarNfseRpsResposta><ListaMensagemRetorno>";
                for (int i = 0; i < qtnErros; i++)
                {
                    string cod = sr.ReadLine();
                    string msg = sr.ReadLine();
                    string correcao = sr.ReadLine();
                    resposta = resposta + "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + msg + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                }
                sr.Close();

                resposta = resposta + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";

                return;
            }


            string nfse = sr.ReadLine();
            string emissao = sr.ReadLine();
            string validacao = sr.ReadLine();
            string serieNumero = sr.ReadLine();
            sr.Close();
            string[] partes = serieNumero.Split('.');
            string serie = partes[0];
            string numero = partes[1];
            resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                     + "<Situacao>4</Situacao>"
                     + "<ListaNfse>"
                     + "<CompNfse>"
                     + "<Nfse>"
                     + "<InfNfse>"
                     + "<Numero>" + nfse + "</Numero>"
                     + "<CodigoVerificacao>" + validacao + "</CodigoVerificacao>"
                     + "<DataEmissao>" + FormataDataRetorno(emissao) + "</DataEmissao>"
                     + "<DeclaracaoPrestacaoServico>"
                     + "<InfDeclaracaoPrestacaoServico>"
                     + "<Rps>"
                     + "<IdentificacaoRps>"
                     + "<Numero>" + numero + "</Numero>"
                     + "<Serie>" + serie + "</Serie>"
                     + "<Tipo>1</Tipo>"
                     + "</IdentificacaoRps>"
                     + "<DataEmissao>" + FormataDataRetorno(emissao) + "</DataEmissao>"
                     + " <Status>0</Status>"
                     + "</Rps>"
                     + "</InfDeclaracaoPrestacaoServico>"
                     + "</DeclaracaoPrestacaoServico>"
                     + "</InfNfse>"
                     + "</Nfse>"
                     + "</CompNfse>"
                     + "</ListaNfse>"
                     + "</ConsultarNfseRpsResposta>";
        }

        /// <summary>
        /// Answers an NFS-e range consult from the file of the range's first NFS-e number only, so
        /// a range returns at most that one note.
        /// </summary>
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lencoispaulista BeltaroConsultarNfse " + VERSAO);

            // The file name is CNPJ.nfse.number, written on a successful send. The number is used
            // as given here and is not normalized the way the cancellation path does it.
            string chave = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + ".nfse." + envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;

            StreamReader sr = new StreamReader(CaminhoArquivo("lotes", chave));
            // The NFS-e file has no OK or ERRO header line, so its first line is already the NFS-e
            // number.
            string nfse = sr.ReadLine();
            string emissao = sr.ReadLine();
            string validacao = sr.ReadLine();
            string serieNumero = sr.ReadLine();
            sr.Close();
            string[] partes = serieNumero.Split('.');
            string serie = partes[0];
            string numero = partes[1];
            resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                     + "<Situacao>4</Situacao>"
                     + "<ListaNfse>"
                     + "<CompNfse>"
                     + "<Nfse>"
                     + "<InfNfse>"
                     + "<Numero>" + nfse + "</Numero>"
                     + "<CodigoVerificacao>" + validacao + "</CodigoVerificacao>"
                     + "<DataEmissao>" + FormataDataRetorno(emissao) + "</DataEmissao>"
                     + "<DeclaracaoPrestacaoServico>"
                     + "<InfDeclaracaoPrestacaoServico>"
                     + "<Rps>"
                     + "<IdentificacaoRps>"
                     + "<Numero>" + numero + "</Numero>"
                     + "<Serie>" + serie + "</Serie>"
                     + "<Tipo>1</Tipo>"
                     + "</IdentificacaoRps>"
                     + "<DataEmissao>" + FormataDataRetorno(emissao) + "</DataEmissao>"
                     + " <Status>0</Status>"
                     + "</Rps>"
                     + "</InfDeclaracaoPrestacaoServico>"
                     + "</DeclaracaoPrestacaoServico>"
                     + "</InfNfse>"
                     + "</Nfse>"
                     + "</CompNfse>"
                     + "</ListaNfse>"
                     + "</ConsultarNfseFaixaResposta>";
        }


        /// <summary>
        /// Converts the cancellation reply into CancelarNfseResposta. A reply containing "Erros"
        /// becomes a message list, and any other reply becomes a cancellation confirmation. The PAS
        /// sequence advances only in the confirmation case.
        /// </summary>
        public CancelarNfseResposta ConverteCancelarNfseResposta(BeltaroCancelarNfseEnvio envio, string resp, string numeroPAS)
        {
            XmlDocument doc = new System.Xml.XmlDocument();

            doc.LoadXml(resp);
            CancelarNfseResposta r = new CancelarNfseResposta();
            
            // The test is a plain substring search on the raw reply text, not a check on element
            // names.
            if (resp.Contains("Erros"))
            {

                r.Item = new object[doc.GetElementsByTagName("Erro").Count];

                // Codes, descriptions and technical notes are matched by position across the whole
                // document, so each Erro is expected to hold exactly one of each.
                XmlNodeList code = doc.GetElementsByTagName("Codigo");
                XmlNodeList desc = doc.GetElementsByTagName("Descricao");
                XmlNodeList correc = doc.GetElementsByTagName("AvisoTecnico");

                for (int i = 0; i < doc.GetElementsByTagName("Erro").Count; i++)
                {
                    r.Item = new nfsetipos.ListaMensagemRetorno();



                    for (int y = 0; y < 1; y++)
                    {
                        ListaMensagemRetorno listaRetorno = new nfsetipos.ListaMensagemRetorno();
                        listaRetorno.MensagemRetorno = new tcMensagemRetorno[3];
                        listaRetorno.MensagemRetorno[y] = new tcMensagemRetorno();
                        listaRetorno.MensagemRetorno[y].Codigo = code[i].InnerText;
                        listaRetorno.MensagemRetorno[y].Mensagem = desc[i].InnerText;
                        listaRetorno.MensagemRetorno[y].Correcao = correc[i].InnerText;
                        r.Item = listaRetorno;
                    }
                }

            }
            else
            {
                // The confirmation is taken from the first element with each of these names. The
                // CNPJ comes from the request, because the reply is not read for it.
                XmlNodeList motivoCodigo = doc.GetElementsByTagName("MotivoCodigo");
                XmlNodeList inscMun = doc.GetElementsByTagName("InscricaoMunicipal");
                XmlNodeList codMun = doc.GetElementsByTagName("CidadeIBGE");
                XmlNodeList dataCancel = doc.GetElementsByTagName("DataCancelamento");
                XmlNodeList numeroNota = doc.GetElementsByTagName("Nota");
                // The note number is the text of the second child node of the first Nota element.
                string nota = numeroNota[0].ChildNodes[1].InnerText;

                RetCancelamento nfse = new RetCancelamento();
                nfse.NfseCancelamento = new tcCancelamentoNfse[1];
                nfse.NfseCancelamento[0] = new tcCancelamentoNfse();
                nfse.NfseCancelamento[0].versao = "2.00";
                tcConfirmacaoCancelamento conf = new tcConfirmacaoCancelamento();
                conf.Pedido = new tcPedidoCancelamento();
                conf.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                tcInfPedidoCancelamento inf = conf.Pedido.InfPedidoCancelamento;
                // The motive code is parsed as int and narrowed to sbyte, so values above 127 wrap
                // around.
                inf.CodigoCancelamento = (sbyte)int.Parse(motivoCodigo[0].InnerText);
                inf.CodigoCancelamentoSpecified = true;
                inf.IdentificacaoNfse = new tcIdentificacaoNfse();
                inf.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                inf.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                inf.IdentificacaoNfse.CpfCnpj.Item = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                inf.IdentificacaoNfse.InscricaoMunicipal = inscMun[0].InnerText;
                inf.IdentificacaoNfse.CodigoMunicipio = int.Parse(codMun[0].InnerText);
                inf.IdentificacaoNfse.Numero = nota;
                conf.DataHora = System.Convert.ToDateTime(dataCancel[0].InnerText);
                nfse.NfseCancelamento[0].Confirmacao = conf;
                r.Item = nfse;

                // numeroPAS is the value ConverteCancelarNfseEnvio read before sending. Storing
                // that value plus one makes the next submission for this CNPJ use the following
                // number.
                int pasNovo = int.Parse(numeroPAS);
                pasNovo = pasNovo + 1;
                gravaPAS(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, pasNovo.ToString());


            }

            
            return r;

        }
            
        /// <summary>
        /// Cancels an NFS-e previously issued through this plugin, since the request is built from
        /// the local NFS-e file. The reply is returned serialized as CancelarNfseResposta.
        /// </summary>
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_lencoispaulista BeltaroCancelarNfse " + VERSAO);


            string numeroPAS = "";
            nfse_cancelar.Nota nota =  ConverteCancelarNfseEnvio(envio, ref numeroPAS);

            System.IO.Stream stream = new System.IO.MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(nfse_cancelar.Nota));
            mySerializer.Serialize(stream, nota);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, (int)stream.Length);
            string conv = System.Text.Encoding.UTF8.GetString(buffer);
            
            Log.WriteLine("ENVIO convertido\r\n" + conv);
            
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml(conv);



            proxy_lencoispaulista.wsNotaFiscal p = new proxy_lencoispaulista.wsNotaFiscal();
            // Only the operation in the query string is changed, so the rest of the URL must match
            // the issue endpoint.
            p.Url = url.Replace("op=GerarNotaFiscal", "op=CancelarNotaFiscal");
            Log.WriteLine("Url_Cancelamento:"+p.Url);
            System.Net.ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            string login = envio.Credenciais.Usuario;
            string AmbienteExecucao = envio.Ambiente;
            string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // Unlike the send, which takes its key from the request's ChaveConfigurador
            // complement, cancellation reads the key for the CNPJ from integrador_nfse.xml.
            string chave = carregaChave(cnpj, AmbienteExecucao);

            // These arguments are passed by value, unlike the issue call.
            string resp = p.CancelarNotaFiscal(login, chave, conv);
            

                Log.WriteLine("RESPOSTA\r\n" + resp);
            doc.LoadXml(resp);

            // A malformed reply has already thrown at the LoadXml call above, so the conversion
            // only sees well-formed XML.
            CancelarNfseResposta r = ConverteCancelarNfseResposta(envio, resp, numeroPAS);
            
            stream = new System.IO.MemoryStream(512000);
            mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(CancelarNfseResposta));
            mySerializer.Serialize(stream, r);
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            buffer = new byte[stream.Length]; 
            stream.Read(buffer, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(buffer);
            
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

       

        }


        /// <summary>
        /// Builds the cancellation Nota from the stored data of the issued NFS-e and sets numeroPAS
        /// to the current sequence number for the caller.
        /// </summary>
        public nfse_cancelar.Nota ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig,ref string numeroPAS)
        {
            // The incoming number is normalized first, so a long number with a prefix maps to the
            // same CNPJ.nfse.N file the send wrote.
            string numNota = retornaNumeroNfse(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);

            // The file must already exist, and a missing file throws before any PAS number is
            // reserved.
            string chave = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + ".nfse." + numNota;
            StreamReader sr = new StreamReader(CaminhoArquivo("lotes", chave));
            string nfse = sr.ReadLine();
            string emissao = sr.ReadLine();
            string validacao = sr.ReadLine();
            string serieNumero = sr.ReadLine();
            sr.Close();
            serieNumero = serieNumero.Replace("PRO.", "");

            //buscando numero sequencial de PAS
           numeroPAS = buscaPASSequencial(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item);
            

            // The PAS number is read but not incremented here. The increment happens in
            // ConverteCancelarNfseResposta once the service confirms.
            nfse_cancelar.Nota nota = new nfse_cancelar.Nota();
            nota.Versao = VERSAO_WEB_SERVICE;
            nota.PASNF = new nfse_cancelar.NotaPASNF();
            // The cancellation code and its description are fixed for every request.
            nota.CodigoCancelamento = "6";
            nota.DescricaoCancelamento = "SERVIÇO CANCELADO";
            nota.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            nota.CodigoValidacao = validacao;
            // Convert.ToDateTime parses the stored date with the current culture, so a
            // "dd/MM/yyyy" value is read correctly only where that is the culture's order.
            nota.PASNF.Data = System.Convert.ToDateTime(emissao);
            nota.PASNF.Numero = numeroPAS;
            nota.NotaNumero = nfse.Trim();
            
            return nota;
        
                
        }




        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {

            
            return "";
        }

        /// <summary>
        /// Maps the first RPS of the lot to the service's Nota format. Any further RPS in ListaRps
        /// are not converted.
        /// </summary>
        private nfse_lencoispaulista.Nota ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig,ref string numeroPAS)
        {

            nfse_lencoispaulista.Nota xnota = new nfse_lencoispaulista.Nota();
            xnota.Versao = VERSAO_WEB_SERVICE;
            // Every field below is read from this first declaration.
            tcInfDeclaracaoPrestacaoServico decl = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            xnota.InscricaoMunicipal = decl.Prestador.InscricaoMunicipal;

            nfse_lencoispaulista.NotaPASNF xPASNF = new nfse_lencoispaulista.NotaPASNF();
            // The number is taken from the PAS sequence and also handed back to the caller, so the
            // reply conversion can raise it after a successful send.
            xPASNF.Numero = buscaPASSequencial(decl.Prestador.CpfCnpj.Item);
            numeroPAS = xPASNF.Numero;
            xPASNF.Data = decl.Rps.DataEmissao;
            xnota.PASNF = xPASNF;

            tcDadosTomador tomador = decl.Tomador;
            nfse_lencoispaulista.NotaTomador xtomador = new nfse_lencoispaulista.NotaTomador();
            xtomador.Nome = tomador.RazaoSocial;
            xtomador.CPF_CNPJ = tomador.IdentificacaoTomador.CpfCnpj.Item;
            // A null email becomes an empty string. Contato itself is still expected to be
            // present.
            if (tomador.Contato.Email != null)
            {
                xtomador.Email = tomador.Contato.Email;
            }
            else
            {
                xtomador.Email = "";
            }

            xnota.Tomador = xtomador;





            nfse_lencoispaulista.NotaTomadorEndereco xendTomador = new nfse_lencoispaulista.NotaTomadorEndereco();
            xendTomador.Logradouro = tomador.Endereco.Endereco;
            xendTomador.Numero = tomador.Endereco.Numero;
            xendTomador.Complemento = tomador.Endereco.Complemento;
            xendTomador.Bairro = tomador.Endereco.Bairro;
            xendTomador.Municipio = tomador.Endereco.CodigoMunicipio.ToString();
            xnota.Tomador.Endereco = xendTomador;
            // A CNPJ taker gets Item0, and a CPF taker gets Item1.
            xnota.Tomador.Particular = (tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj) ? nfse_lencoispaulista.NotaTomadorParticular.Item0 : nfse_lencoispaulista.NotaTomadorParticular.Item1;

            // When the provider's municipality differs from the service municipality, the
            // execution city is the taker's municipality, not the service's own code. When the two
            // are equal, it is the provider's municipality.
            if (orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio != decl.Servico.CodigoMunicipio)
            {
                xnota.CidadeExecucao = tomador.Endereco.CodigoMunicipio.ToString();
            }
            else
            {
                xnota.CidadeExecucao = orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio.ToString();
            }

            xnota.Descricao = decl.Servico.Discriminacao;
            // The total subtracts both discounts from the service value. For example, 1000 - 50 -
            // 25 gives 925. Deductions are sent separately and are not subtracted here.
            xnota.ValorTotal = decl.Servico.Valores.ValorServicos - decl.Servico.Valores.DescontoIncondicionado - decl.Servico.Valores.DescontoCondicionado;
            xnota.ValorDeducao = decl.Servico.Valores.ValorDeducoes;
            xnota.Aliquota = decl.Servico.Valores.Aliquota;
            xnota.RetencaoIRRF = decl.Servico.Valores.ValorIr;
            xnota.RetencaoCSLL = decl.Servico.Valores.ValorCsll;
            xnota.RetencaoPIS = decl.Servico.Valores.ValorPis;
            xnota.RetencaoCOFINS = decl.Servico.Valores.ValorCofins;

            // The service is asked to email the taker only when an email address is present and
            // not empty.
            if (tomador.Contato.Email != null && tomador.Contato.Email != "")
            {
                xnota.EnviarEmail = "1";
            }
            else
            {
                xnota.EnviarEmail = "0";
            }



            xnota.TributacaoISS = nfse_lencoispaulista.NotaTributacaoISS.Item0;

            // RecolhimentoFora is always attached, but its rate and obligation are filled only
            // when the service is outside the provider's municipality. IssRetido 2 maps to Item0,
            // and any other value maps to Item1.
            nfse_lencoispaulista.NotaRecolhimentoFora r = new nfse_lencoispaulista.NotaRecolhimentoFora();
            if (orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio != decl.Servico.CodigoMunicipio)
            {
                r.Aliquota = decl.Servico.Valores.Aliquota;
                r.Obrigacao = decl.Servico.IssRetido == 2 ? nfse_lencoispaulista.NotaRecolhimentoForaObrigacao.Item0 : nfse_lencoispaulista.NotaRecolhimentoForaObrigacao.Item1;

            }
            xnota.RecolhimentoFora = r;
            return xnota;
        }   

        /// <summary>
        /// Turns the issue reply into EnviarLoteRpsResposta and records the result under lotes for
        /// the consult and cancellation methods. Both the RPS file and the lot file are created,
        /// overwriting any earlier content, before the reply is inspected.
        /// </summary>
        private EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(EnviarLoteRpsEnvio envio, string resp, string numeroPAS)
        {

            XmlDocument doc = new System.Xml.XmlDocument();

            doc.LoadXml(resp);
            // The folder is created on first use in the current directory.
            if (!Directory.Exists("lotes"))
            {
                Directory.CreateDirectory("lotes");
            }
            // Normalizes the RPS number, so " 0015" names the file with 15, the same way the RPS
            // consult builds its key.
            int numeroRps = System.Convert.ToInt32(envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero.Trim());

            string chaveRps = envio.LoteRps.CpfCnpj.Item + "." + envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + numeroRps.ToString();
            // The RPS file is named CNPJ.series.number, and the lot file is named CNPJ.lot number.
            // Both receive identical content.
            StreamWriter arquivoRps = new StreamWriter(CaminhoArquivo("lotes", chaveRps));
            
            string chaveLote = envio.LoteRps.CpfCnpj.Item + "." + envio.LoteRps.NumeroLote;
            StreamWriter arquivoLote = new StreamWriter(CaminhoArquivo("lotes", chaveLote));
            EnviarLoteRpsResposta r = new EnviarLoteRpsResposta();
            
            // As in cancellation, the reply is treated as an error whenever the text "Erros"
            // appears anywhere in it.
            if (resp.Contains("Erros"))
            {
                // The header records how many Erro elements the reply has, which tells the consult
                // methods how many three-line groups follow.
                arquivoRps.WriteLine("ERRO." + doc.GetElementsByTagName("Erro").Count);
                arquivoLote.WriteLine("ERRO." + doc.GetElementsByTagName("Erro").Count);
                r.Items = new object[doc.GetElementsByTagName("Erro").Count];
                r.ItemsElementName = new ItemsChoiceType3[doc.GetElementsByTagName("Erro").Count];

                // Codes, descriptions and technical notes are paired with each Erro by position in
                // document order.
                XmlNodeList code = doc.GetElementsByTagName("Codigo");
                XmlNodeList desc = doc.GetElementsByTagName("Descricao");
                XmlNodeList correc = doc.GetElementsByTagName("AvisoTecnico");

                for (int i = 0; i < doc.GetElementsByTagName("Erro").Count; i++)
                {
                    r.ItemsElementName[i] = ItemsChoiceType3.ListaMensagemRetorno;
                    r.Items[i] = new ListaMensagemRetorno();



                    for (int y = 0; y < 1; y++)
                    {
                        ListaMensagemRetorno listaRetorno = new ListaMensagemRetorno();
                        listaRetorno.MensagemRetorno = new tcMensagemRetorno[3];
                        listaRetorno.MensagemRetorno[y] = new tcMensagemRetorno();
                        listaRetorno.MensagemRetorno[y].Codigo = code[i].InnerText;
                        listaRetorno.MensagemRetorno[y].Mensagem = desc[i].InnerText;
                        listaRetorno.MensagemRetorno[y].Correcao = correc[i].InnerText;
                        r.Items[i] = listaRetorno;
                        arquivoRps.WriteLine(listaRetorno.MensagemRetorno[y].Codigo);
                        arquivoRps.WriteLine(listaRetorno.MensagemRetorno[y].Mensagem);
                        arquivoRps.WriteLine(listaRetorno.MensagemRetorno[y].Correcao);
                        arquivoLote.WriteLine(listaRetorno.MensagemRetorno[y].Codigo);
                        arquivoLote.WriteLine(listaRetorno.MensagemRetorno[y].Mensagem);
                        arquivoLote.WriteLine(listaRetorno.MensagemRetorno[y].Correcao);
                    }
                }

            }
            else
            {
                // On success the reply carries the lot number, the RPS emission date as the
                // receipt date, and a protocol made of series and RPS number, such as "A.15". The
                // synchronous send later extracts that protocol to build its consult.
                r.Items = new object[3];
                r.ItemsElementName = new ItemsChoiceType3[3];
                r.ItemsElementName[0] = ItemsChoiceType3.NumeroLote;
                r.Items[0] = envio.LoteRps.NumeroLote;
                r.ItemsElementName[1] = ItemsChoiceType3.DataRecebimento;
                r.Items[1] = envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
                r.ItemsElementName[2] = ItemsChoiceType3.Protocolo;
                r.Items[2] = envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + numeroRps;

               //incremento do PAS sequencial
                int pasNovo = int.Parse(numeroPAS);
                // The counter advances only here, on success. An error reply leaves it unchanged,
                // so a resend reuses the same PAS number.
                pasNovo = pasNovo + 1;
                gravaPAS(envio.LoteRps.CpfCnpj.Item, pasNovo.ToString());

                arquivoRps.WriteLine("OK");
                arquivoLote.WriteLine("OK");

                // All elements with these names are searched across the whole reply.
                XmlNodeList nfse = doc.GetElementsByTagName("Numero");            
                XmlNodeList emissao = doc.GetElementsByTagName("EmissaoData");            
                XmlNodeList validacao = doc.GetElementsByTagName("CodigoValidacao");

                // The NFS-e number is taken from the second Numero element in the reply, while
                // emission date and validation code come from the first of theirs.
                arquivoRps.WriteLine(nfse[1].InnerText);
                arquivoRps.WriteLine(emissao[0].InnerText);
                arquivoRps.WriteLine(validacao[0].InnerText);
                arquivoRps.WriteLine(envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + numeroRps);

                arquivoLote.WriteLine(nfse[1].InnerText);
                arquivoLote.WriteLine(emissao[0].InnerText);
                arquivoLote.WriteLine(validacao[0].InnerText);
                arquivoLote.WriteLine(envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + numeroRps);

                // The NFS-e file is named CNPJ.nfse.N with the issued number and has no OK header.
                // The NFS-e consult and the cancellation read it in that layout.
                string chave = envio.LoteRps.CpfCnpj.Item + ".nfse." + nfse[1].InnerText;
                StreamWriter arquivoNfse = new StreamWriter(CaminhoArquivo("lotes", chave));
                arquivoNfse.WriteLine(nfse[1].InnerText);
                arquivoNfse.WriteLine(emissao[0].InnerText);
                arquivoNfse.WriteLine(validacao[0].InnerText);
                arquivoNfse.WriteLine(envio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." + numeroRps);
                arquivoNfse.Close();
                              
            }
            arquivoRps.Close();
            arquivoLote.Close();


            return r;
        }

        /// <summary>
        /// Normalizes a stored emission date for the consult responses.
        /// </summary>
        private string FormataDataRetorno(string data)
        {
            // A value without '-' must be in "dd/MM/yyyy" form, or ParseExact throws. For example,
            // "05/03/2015" becomes "2015-03-05T00:00:00".
            if (!data.Contains("-"))
            {
                CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
                System.DateTime datetime = System.DateTime.ParseExact(data, "dd/MM/yyyy", ci);
                if(datetime.ToString().Contains("aaaa"))
                {
                    string ret = data.Substring(6,4) + "-" + data.Substring(3,2) + "-" + data.Substring(0,2) + "T00:00:00";
                    return ret;
                }
                
                // Escaping T inside the format string is not needed, because a lone T is written
                // literally.
                return datetime.ToString(@"yyyy-MM-ddTHH:mm:ss");
            }

            // A date that already contains '-' is assumed to be in the output form and is returned
            // unchanged.
            return data;
        }
    }

}
