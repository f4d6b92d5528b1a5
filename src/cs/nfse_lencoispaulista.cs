// Classes da Nota de emissão do web service de Lençóis Paulista (namespace NotaFiscal.xsd), na ordem do schema da prefeitura.
namespace nfse_lencoispaulista
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Shares its type name and shape pattern with the cancellation Nota, but the XML namespace and
    /// CLR namespace keep them apart. Value-type fields such as the decimals are always emitted,
    /// even when zero.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    [XmlRoot(Namespace = "NotaFiscal.xsd", IsNullable = false)]
    public class Nota
    {
        public decimal Versao;
        public string InscricaoMunicipal;
        public NotaPASNF PASNF;
        /// <summary>
        /// When Tomador is null, the element is omitted instead of written empty.
        /// </summary>
        public NotaTomador Tomador;
        public string CidadeExecucao;
        public string Descricao;
        public decimal ValorTotal;
        public decimal ValorDeducao;
        public decimal Aliquota;
        public decimal RetencaoIRRF;
        public decimal RetencaoPIS;
        public decimal RetencaoCOFINS;
        public decimal RetencaoCSLL;
        public string EnviarEmail;
        /// <summary>
        /// As an enum value type it is always written; an unset field serializes as "0".
        /// </summary>
        public NotaTributacaoISS TributacaoISS;
        /// <summary>
        /// A null RecolhimentoFora omits the whole element, including its Aliquota and Obrigacao.
        /// </summary>
        public NotaRecolhimentoFora RecolhimentoFora;
    }

    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    public class NotaPASNF
    {
        public string Numero;
        /// <summary>
        /// Only the date part, yyyy-MM-dd, is written; the time is dropped.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Data;
    }

    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    public class NotaTomador
    {
        public string CPF_CNPJ;
        public string Nome;
        public NotaTomadorEndereco Endereco;
        public string Email;
        /// <summary>
        /// Always emitted, because it is a value type; the default member Item0 writes "0".
        /// </summary>
        public NotaTomadorParticular Particular;
    }

    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    public class NotaTomadorEndereco
    {
        public string Logradouro;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public string Municipio;
    }

    /// <summary>
    /// XmlEnum maps members to the literal texts "0" and "1". Reading any other text makes
    /// deserialization throw.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    public enum NotaTomadorParticular
    {
        [XmlEnum("0")]
        Item0,
        [XmlEnum("1")]
        Item1,
    }

    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    public enum NotaTributacaoISS
    {
        [XmlEnum("0")]
        Item0,
        [XmlEnum("1")]
        Item1,
    }

    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    public class NotaRecolhimentoFora
    {
        public decimal Aliquota;
        public NotaRecolhimentoForaObrigacao Obrigacao;
    }

    [XmlType(AnonymousType = true, Namespace = "NotaFiscal.xsd")]
    public enum NotaRecolhimentoForaObrigacao
    {
        [XmlEnum("0")]
        Item0,
        [XmlEnum("1")]
        Item1,
    }
}
