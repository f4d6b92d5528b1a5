// Classes da Nota de cancelamento do web service de Lençóis Paulista (namespace NotaFiscal-Cancelamento.xsd).
namespace nfse_cancelar
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Serialized as root element Nota in namespace NotaFiscal-Cancelamento.xsd, with public fields
    /// written as child elements in declaration order, so reordering fields changes the XML
    /// produced.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "NotaFiscal-Cancelamento.xsd")]
    [XmlRoot(Namespace = "NotaFiscal-Cancelamento.xsd", IsNullable = false)]
    public class Nota
    {
        public decimal Versao;
        public string InscricaoMunicipal;
        public NotaPASNF PASNF;
        public string NotaNumero;
        public string CodigoValidacao;
        public string DescricaoCancelamento;
        public string CodigoCancelamento;
    }

    [XmlType(AnonymousType = true, Namespace = "NotaFiscal-Cancelamento.xsd")]
    public class NotaPASNF
    {
        public string Numero;
        /// <summary>
        /// DataType date writes only the calendar date, as yyyy-MM-dd, dropping any time component.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Data;
    }
}
