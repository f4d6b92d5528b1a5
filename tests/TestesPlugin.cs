/*
 * Runs the plug-in end to end. Le deserializes the fixture XML files beside the test assembly into
 * the Beltaro* envelopes, and each test passes them to the plug-in with the stub server's URL and
 * no certificate. Each test then checks both the response string and the files the plug-in leaves
 * in the working folder: CNPJ.PAS and the lotes folder. The constructor gives every test a folder
 * of its own and a fresh stub server, so PAS, lot and nota numbers start over each time. Parallel
 * runs are turned off because every test changes the current directory and the default thread
 * culture, which the whole process shares.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using nfsecomum;
    using plugins;
    using Xunit;

    // Chama o plug-in como o integrador (IPluginSolucao), numa pasta de trabalho nova, em pt-BR,
    // contra o stand-in do web service da prefeitura iniciado numa porta livre do loopback.
    public class TestesPlugin : IDisposable
    {
        /// <summary>
        /// Prefix of the files the plug-in writes for the issuer, as read back here: CNPJ.PAS in
        /// the working folder and lotes/CNPJ.* for lots, protocols and notas.
        /// </summary>
        private const string CNPJ = "11222333000181";
        /// <summary>
        /// Taken when the instance is built, before the constructor changes directory, so Dispose
        /// can step back out of pasta before deleting it.
        /// </summary>
        private readonly string pastaAnterior = Directory.GetCurrentDirectory();
        /// <summary>
        /// Fixtures are read from here rather than from the working folder, so Le keeps working
        /// after the directory change.
        /// </summary>
        private readonly string origem = AppDomain.CurrentDomain.BaseDirectory;
        private readonly IPluginSolucao plugin = new plugin_lencoispaulista();
        private readonly string url;
        /// <summary>
        /// A new Guid per instance keeps each test's files apart, since xUnit builds one instance
        /// per test.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "nfse_" + Guid.NewGuid().ToString("N"));

        public TestesPlugin()
        {
            // The schema and the integrator configuration are copied in before the directory
            // change, so the plug-in finds them in the working folder.
            Directory.CreateDirectory(pasta);
            File.Copy(Path.Combine(origem, "nfse_lencoispaulista.xsd"), Path.Combine(pasta, "nfse_lencoispaulista.xsd"));
            File.Copy(Path.Combine(origem, "integrador_nfse.xml"), Path.Combine(pasta, "integrador_nfse.xml"));
            Directory.SetCurrentDirectory(pasta);
            // Setting the default as well as the current thread makes the server thread started
            // below also run in pt-BR, so formatting on both sides follows pt-BR rather than the
            // machine's culture.
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");

            // Port 0 lets the OS pick a free loopback port. The probe listener is stopped at once
            // so the stub's HttpListener can bind that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            string endereco = "http://127.0.0.1:" + porta + "/";
            // Main never returns, so it runs on a background thread that does not keep the process
            // alive. Its arguments register inscrição 12345 with validação A1B2C3D4. Its state is
            // in memory, so every test starts with no notas and a last PAS of 0.
            new Thread(() => wsNotaFiscal.Program.Main(new[] { endereco, "12345", "A1B2C3D4" })) { IsBackground = true }.Start();
            // Waits until the server accepts a TCP connection: up to 100 tries 50 ms apart, about
            // five seconds. If it never accepts, the loop just ends and the first request fails.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", porta).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(50);
                }
            }
            // This one URL is used for every operation, queries and cancelling included, because
            // the stub answers on any path under its prefix.
            url = endereco + "wsNotaFiscal.asmx?op=GerarNotaFiscal";
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(pastaAnterior);
            Directory.Delete(pasta, true);
        }

        /// <summary>
        /// Each call deserializes a new object, so a test can change what it gets without affecting
        /// the others.
        /// </summary>
        private T Le<T>(string arquivo)
        {
            using (StreamReader sr = new StreamReader(Path.Combine(origem, arquivo)))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
            }
        }

        /// <summary>
        /// Exceptions from the plug-in reach the caller, which the schema test relies on.
        /// </summary>
        private string Envia(BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(envio, url, null, ref resposta);
            return resposta;
        }

        /// <summary>
        /// The plug-in keeps the next PAS to use in this file. It reads 1 after a rejected first
        /// send, 2 after the first issued nota and 3 after a second accepted request. Trim drops
        /// the line break.
        /// </summary>
        private static string PAS()
        {
            return File.ReadAllText(CNPJ + ".PAS").Trim();
        }

        [Fact]
        public void RetornaURLsDeProducaoEHomologacao()
        {
            string producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("https://apl2.lencoispaulista.sp.gov.br/webservice/wsNotaFiscal.asmx?op=GerarNotaFiscal", producao);
            Assert.Equal("https://apl2.lencoispaulista.sp.gov.br/wsteste/wsNotaFiscal.asmx?op=GerarNotaFiscal", homologacao);
        }

        [Fact]
        public void EnviarLoteEmiteNfseGuardaLotesEAvancaPAS()
        {
            // The first accepted send writes a lot file and a protocol file that start with OK,
            // and an nfse file that starts with nota number 1. It uses PAS 1, so PAS becomes 2.
            string resposta = Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));

            Assert.Contains("<EnviarLoteRpsResposta", resposta);
            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            Assert.Contains("<DataRecebimento>2026-12-01T00:00:00</DataRecebimento>", resposta);
            Assert.Contains("<Protocolo>1.1</Protocolo>", resposta);
            Assert.Equal("OK", File.ReadAllLines("lotes/" + CNPJ + ".1")[0]);
            Assert.Equal("OK", File.ReadAllLines("lotes/" + CNPJ + ".1.1")[0]);
            Assert.Equal("1", File.ReadAllLines("lotes/" + CNPJ + ".nfse.1")[0]);
            Assert.Equal("2", PAS());

            // The same fixture with only the RPS number changed gets protocol 1.2, and the second
            // line of its protocol file holds nota 2. It uses PAS 2, leaving 3.
            BeltaroEnviarLoteRpsEnvio segundo = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
            segundo.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = "2";
            Assert.Contains("<Protocolo>1.2</Protocolo>", Envia(segundo));
            Assert.Equal("2", File.ReadAllLines("lotes/" + CNPJ + ".1.2")[1]);
            Assert.Equal("3", PAS());
        }

        [Fact]
        public void EnviarLoteSincronoRespondeComANfse()
        {
            string resposta = "";
            // With one attempt, the answer comes back as a ConsultarLoteRpsResposta carrying the
            // issued nota, not as an EnviarLoteRpsResposta.
            plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"), url, null, 1, 3000, ref resposta);

            Assert.StartsWith("<ConsultarLoteRpsResposta", resposta);
            Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
        }

        /// <summary>
        /// The stub makes the verification code at random, so it is compared with the third line of
        /// lotes/CNPJ.nfse.1, where the plug-in stored it. The stub sends EmissaoData as dd/MM/yyyy
        /// with no time, which the plug-in returns as today at T00:00:00.
        /// </summary>
        private void AssertNfse(string resposta, string raiz)
        {
            string[] nfse = File.ReadAllLines("lotes/" + CNPJ + ".nfse.1");
            string emissao = DateTime.Today.ToString("yyyy-MM-dd") + "T00:00:00";
            Assert.StartsWith("<" + raiz + " xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", resposta);
            Assert.Contains("<InfNfse><Numero>1</Numero><CodigoVerificacao>" + nfse[2] + "</CodigoVerificacao><DataEmissao>" + emissao + "</DataEmissao>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>1</Serie>", resposta);
        }

        [Fact]
        public void ConsultarLoteRpsPeloProtocolo()
        {
            // The send comes first because the stub starts empty for each test and has no query
            // operation.
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml"), url, null, ref resposta);
            AssertNfse(resposta, "ConsultarLoteRpsResposta");
        }

        [Fact]
        public void ConsultarNfsePeloRps()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, null, ref resposta);
            AssertNfse(resposta, "ConsultarNfseRpsResposta");
        }

        [Fact]
        public void ConsultarNfsePeloNumero()
        {
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
            string resposta = "";
            plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("consultarnfse.xml"), url, null, ref resposta);
            AssertNfse(resposta, "ConsultarNfseFaixaResposta");
        }

        [Fact]
        public void CancelarNfseUmaVezEAvancaPAS()
        {
            // Worked PAS: the send uses 1 and the first cancel uses 2, so the file holds 3. The
            // repeat is refused by the stub with code 6 and leaves PAS at 3.
            Envia(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"));
            string resposta = "";
            plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, null, ref resposta);

            Assert.Contains("<RetCancelamento>", resposta);
            Assert.Contains("<Numero>1</Numero>", resposta);
            Assert.Contains("<Cnpj>" + CNPJ + "</Cnpj>", resposta);
            Assert.Contains("<InscricaoMunicipal>12345</InscricaoMunicipal>", resposta);
            // 3526803 is the CidadeIBGE value the stub puts in every cancel answer.
            Assert.Contains("<CodigoMunicipio>3526803</CodigoMunicipio>", resposta);
            Assert.Contains("<CodigoCancelamento>6</CodigoCancelamento>", resposta);
            Assert.Contains("<DataHora>" + DateTime.Today.ToString("yyyy-MM-dd") + "T", resposta);
            Assert.Equal("3", PAS());

            plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelar.xml"), url, null, ref resposta);
            Assert.Contains("<ListaMensagemRetorno>", resposta);
            Assert.Contains("<Mensagem>Nota 1 já cancelada</Mensagem>", resposta);
            Assert.Equal("3", PAS());
        }

        [Fact]
        public void LoteRecusadoDevolveMensagensDaPrefeituraENaoAvancaPAS()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
            // Changing the first complemento value is enough for the stub's Confere to refuse the
            // lot with code 1.
            envio.ComplementoLote.Complemento[0].Valor = "ERRADA";

            string resposta = Envia(envio);
            Assert.Contains("<ListaMensagemRetorno>", resposta);
            Assert.Contains("<Mensagem>Inscrição municipal ou chave de validação inválida</Mensagem>", resposta);
            Assert.DoesNotContain("<Protocolo>", resposta);
            // A rejected send uses no PAS, here and after the synchronous attempt below.
            Assert.Equal("1", PAS());

            // A later RPS query answers with the same code 1, with no ABRASF xmlns on the root,
            // unlike an accepted nota in AssertNfse.
            plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consultarrps.xml"), url, null, ref resposta);
            Assert.StartsWith("<ConsultarNfseRpsResposta><ListaMensagemRetorno><MensagemRetorno><Codigo>1</Codigo>", resposta);

            plugin.BeltaroEnviarLoteRpsSincrono(envio, url, null, 1, 3000, ref resposta);
            Assert.Contains("<ConsultarLoteRpsResposta", resposta);
            Assert.Contains("<Codigo>1</Codigo>", resposta);
            Assert.Equal("1", PAS());
        }

        [Fact]
        public void NotaSemDiscriminacaoRecusadaPeloSchemaAntesDoServico()
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
            // XmlSerializer leaves out a null Discriminacao, and the plug-in's schema check
            // reports the missing element as Descricao. The exception comes before the plug-in
            // creates the lotes folder.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;

            XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => Envia(envio));
            Assert.Contains("Descricao", erro.Message);
            Assert.False(Directory.Exists("lotes"));
        }

        [Fact]
        public void ConsultaComNomeForaDeLotesRecusada()
        {
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("consultarlote.xml");
            // The protocol becomes part of a file name under lotes. One that climbs out of it must
            // make the plug-in throw ArgumentException.
            envio.ConsultarLoteRpsEnvio.Protocolo = "/../../integrador_nfse.xml";
            string resposta = "";

            ArgumentException erro = Assert.Throws<ArgumentException>(() => plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta));
            Assert.StartsWith("Nome de arquivo inválido", erro.Message);
        }

        /// <summary>
        /// The cases show that leading zeros are dropped, that this 15-digit input keeps only 123,
        /// and that an empty input gives 0.
        /// </summary>
        [Theory]
        [InlineData("201500000000123", "123")]
        [InlineData("000045", "45")]
        [InlineData("", "0")]
        public void RetornaNumeroNfse(string numero, string esperado)
        {
            Assert.Equal(esperado, new plugin_lencoispaulista().retornaNumeroNfse(numero));
        }

        /// <summary>
        /// The file overwritten below is the working-folder copy, so origem stays intact. Both
        /// Empresa entries have Cnpj plus eight placeholder elements, and only the second also has
        /// &lt;i&gt;CHAVE1&lt;/i&gt;. The CNPJ with a key is listed second, so a lookup that stops
        /// at the first Empresa fails. The outcomes are: that key, an empty string when there is no
        /// ninth element, and ? for an unknown CNPJ.
        /// </summary>
        [Theory]
        [InlineData("11111111000111", "CHAVE1")]
        [InlineData("22222222000122", "")]
        [InlineData("33333333000133", "?")]
        public void CarregaChaveDoIntegrador(string cnpj, string esperado)
        {
            File.WriteAllText("integrador_nfse.xml", "<?xml version=\"1.0\"?><Integrador>"
                + "<Empresa><Cnpj>22222222000122</Cnpj><a/><b/><c/><d/><e/><f/><g/><h/></Empresa>"
                + "<Empresa><Cnpj>11111111000111</Cnpj><a/><b/><c/><d/><e/><f/><g/><h/><i>CHAVE1</i></Empresa></Integrador>");
            Assert.Equal(esperado, plugin_lencoispaulista.carregaChave(cnpj, "2"));
        }
    }
}
