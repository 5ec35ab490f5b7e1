/*---------------------------------------------------
 * Tipos ABRASF 2.01 (como o xsd.exe os gera) e os
 * envelopes Beltaro* que o integrador entrega ao plugin
 * ---------------------------------------------------
 */

using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// Carries the ABRASF lot request together with extra data that the ABRASF schema has no place
    /// for; any element absent from the XML leaves its field null after deserialization.
    /// </summary>
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        /// <summary>
        /// An array without XmlArrayItem is read from a wrapper element whose items are named after
        /// their type, e.g.
        /// &lt;ComplementoRps&gt;&lt;ComplementoRps&gt;…&lt;/ComplementoRps&gt;&lt;/ComplementoRps&gt;.
        /// </summary>
        public ComplementoRps[] ComplementoRps;
        public ComplementoServicos[] ComplementoServicos;
    }

    /// <summary>
    /// Each of these envelopes wraps one ABRASF request in an element named after its field.
    /// </summary>
    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class ComplementoLote
    {
        public DadosPrestador DadosPrestador;
    }

    public class DadosPrestador
    {
        public tcEndereco Endereco;
    }

    public class ComplementoRps
    {
        public string NomeMunicipioTomador;
        public Complemento[] Complemento;
    }

    public class Complemento
    {
        public string Nome;
        public string Valor;
    }

    public class ComplementoServicos
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcDadosServico Servico;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// The serializer does not tie this count to the length of ListaRps, so the two can
        /// disagree.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Items are read and written as &lt;Rps&gt; elements inside &lt;ListaRps&gt;, not under
        /// the type name.
        /// </summary>
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// As a value type, this field reads as 0 when the element is absent and is always written.
        /// </summary>
        public sbyte OptanteSimplesNacional;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// Serialized in xs:dateTime form, including the time part.
        /// </summary>
        public DateTime DataEmissao;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal DescontoCondicionado;
        public decimal DescontoIncondicionado;
        public decimal ValorPis;
        /// <summary>
        /// The Specified flags follow the XmlSerializer pattern: the matching value is written only
        /// when its flag is true, and on reading the flag becomes true when the element is present;
        /// ValorInss, ValorIss and the other unflagged values are always written, as 0 if unset.
        /// </summary>
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal ValorIss;
        public decimal Aliquota;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// The element name carries the document type: &lt;Cpf&gt;123&lt;/Cpf&gt; reads as Item
        /// "123" with ItemElementName Cpf, and when writing both fields must be set, since an unset
        /// ItemElementName is Cnpj, the enum's first member.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// The member names must match the element names in the XmlElement attributes on
    /// tcCpfCnpj.Item, or the serializer cannot map the choice.
    /// </summary>
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    /// <summary>
    /// Only the final number of the range is modelled here.
    /// </summary>
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseFinal;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    /// <summary>
    /// The cancelled note is identified by its number together with the provider's CpfCnpj and
    /// InscricaoMunicipal in tcIdentificacaoNfse.
    /// </summary>
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }
}
