// Stand-in do web service wsNotaFiscal.asmx da Prefeitura de Lençóis Paulista, que não pode ser alcançado daqui.
// Serve SOAP 1.1 (document/literal, wrapped) por HttpListener no endereço dado: GerarNotaFiscal emite a NFS-e,
// CancelarNotaFiscal a cancela; o estado (PAS e notas por inscrição municipal) fica em memória.
// Uso: wsNotaFiscal <endereço, ex. http://127.0.0.1:8080/> <inscrição municipal> <validação> [<inscrição> <validação> ...]
namespace wsNotaFiscal
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Xml.Linq;

    public class Program
    {
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace WS = "http://apl2.lencoispaulista.sp.gov.br/";

        private class Empresa
        {
            public string Validacao;
            public int UltimoPAS;
            public Dictionary<string, string> Notas = new Dictionary<string, string>();
            public HashSet<string> Canceladas = new HashSet<string>();
        }

        private readonly Dictionary<string, Empresa> empresas = new Dictionary<string, Empresa>();

        public static int Main(string[] args)
        {
            if (args.Length < 3 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine("uso: wsNotaFiscal <endereço, ex. http://127.0.0.1:8080/> <inscrição municipal> <validação> [<inscrição> <validação> ...]");
                return 1;
            }
            Program servico = new Program();
            for (int i = 1; i < args.Length; i += 2)
            {
                servico.empresas[args[i]] = new Empresa { Validacao = args[i + 1] };
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("wsNotaFiscal atendendo em " + args[0]);
            while (true)
            {
                HttpListenerContext contexto = listener.GetContext();
                string pedido = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string resposta;
                try
                {
                    resposta = servico.Atende(pedido);
                }
                catch (Exception e)
                {
                    contexto.Response.StatusCode = 500;
                    resposta = e.Message;
                }
                byte[] corpo = Encoding.UTF8.GetBytes(resposta);
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(corpo, 0, corpo.Length);
                contexto.Response.Close();
            }
        }

        private string Atende(string pedido)
        {
            XElement operacao = XDocument.Parse(pedido).Root.Element(SOAP + "Body").Elements().First();
            string nome = operacao.Name.LocalName;
            Func<string, string> parametro = n => (string)operacao.Element(WS + n);
            XElement retorno;
            if (nome == "GerarNotaFiscal")
            {
                retorno = Gerar(parametro("inscricaoMunicipal"), parametro("validacao"), XElement.Parse(parametro("xml")));
            }
            else
            {
                retorno = Cancelar(parametro("inscricao"), parametro("validacao"), XElement.Parse(parametro("xml")));
            }
            XElement resposta = new XElement(WS + (nome + "Response"), new XElement(WS + (nome + "Result"), retorno.ToString(SaveOptions.DisableFormatting)));
            if (nome == "GerarNotaFiscal")
            {
                resposta.Add(operacao.Elements());
            }
            return new XDocument(new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", resposta))).ToString(SaveOptions.DisableFormatting);
        }

        private XElement Gerar(string inscricao, string validacao, XElement nota)
        {
            XNamespace nf = "NotaFiscal.xsd";
            XElement pasnf = nota.Element(nf + "PASNF");
            List<XElement> erros = new List<XElement>();
            Empresa empresa = Confere(inscricao, validacao, (string)pasnf.Element(nf + "Numero"), erros);
            if ((string)nota.Element(nf + "InscricaoMunicipal") != inscricao)
            {
                erros.Add(Erro("3", "Inscrição municipal da nota não é a do emissor", "Informe na nota a inscrição municipal " + inscricao));
            }
            if (erros.Count > 0)
            {
                return new XElement("Retorno", new XElement("Erros", erros));
            }
            empresa.UltimoPAS = int.Parse((string)pasnf.Element(nf + "Numero"));
            string numero = (empresa.Notas.Count + 1).ToString();
            string codigo = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpper();
            empresa.Notas[numero] = codigo;
            return new XElement("Retorno", new XElement("Nota",
                new XElement("PASNF", new XElement("Numero", empresa.UltimoPAS), new XElement("Data", (string)pasnf.Element(nf + "Data"))),
                new XElement("Numero", numero),
                new XElement("EmissaoData", DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)),
                new XElement("CodigoValidacao", codigo)));
        }

        private XElement Cancelar(string inscricao, string validacao, XElement nota)
        {
            XNamespace nc = "NotaFiscal-Cancelamento.xsd";
            string pas = (string)nota.Element(nc + "PASNF").Element(nc + "Numero");
            string numero = (string)nota.Element(nc + "NotaNumero");
            List<XElement> erros = new List<XElement>();
            Empresa empresa = Confere(inscricao, validacao, pas, erros);
            string codigo = null;
            if (empresa != null && !empresa.Notas.TryGetValue(numero ?? "", out codigo))
            {
                erros.Add(Erro("4", "Nota " + numero + " não emitida para a inscrição " + inscricao, "Informe o número de uma nota emitida"));
            }
            else if (empresa != null && codigo != (string)nota.Element(nc + "CodigoValidacao"))
            {
                erros.Add(Erro("5", "Código de validação não confere com a nota " + numero, "Informe o código de validação da nota"));
            }
            if (empresa != null && empresa.Canceladas.Contains(numero))
            {
                erros.Add(Erro("6", "Nota " + numero + " já cancelada", "Nenhuma"));
            }
            if (erros.Count > 0)
            {
                return new XElement("Retorno", new XElement("Erros", erros));
            }
            empresa.UltimoPAS = int.Parse(pas);
            empresa.Canceladas.Add(numero);
            return new XElement("Retorno", new XElement("Nota",
                new XElement("InscricaoMunicipal", inscricao),
                new XElement("Numero", numero),
                new XElement("CodigoValidacao", codigo),
                new XElement("CidadeIBGE", "3526803"),
                new XElement("Cancelamento",
                    new XElement("MotivoCodigo", (string)nota.Element(nc + "CodigoCancelamento")),
                    new XElement("DataCancelamento", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)))));
        }

        // Confere inscrição e validação e se o PAS é maior que o último aceito da inscrição; devolve a empresa, ou null se não autenticou.
        private Empresa Confere(string inscricao, string validacao, string pas, List<XElement> erros)
        {
            Empresa empresa;
            int numeroPAS;
            if (!empresas.TryGetValue(inscricao ?? "", out empresa) || empresa.Validacao != validacao)
            {
                erros.Add(Erro("1", "Inscrição municipal ou chave de validação inválida", "Confira a chave de validação da empresa"));
                return null;
            }
            if (!int.TryParse(pas, out numeroPAS) || numeroPAS <= empresa.UltimoPAS)
            {
                erros.Add(Erro("2", "PAS " + pas + " já utilizado ou inválido", "Informe um PAS maior que " + empresa.UltimoPAS));
            }
            return empresa;
        }

        private static XElement Erro(string codigo, string descricao, string avisoTecnico)
        {
            return new XElement("Erro", new XElement("Codigo", codigo), new XElement("Descricao", descricao), new XElement("AvisoTecnico", avisoTecnico));
        }
    }
}
