// Stand-in for the gateway program's library nfsetipos: the ABRASF request and answer types and
// the gateway's Beltaro*Envio wrappers, with only the members the plug-in uses. Everything is in
// the ABRASF namespace; the root types carry it as XmlRoot and XmlType, the tc* types as XmlType.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    static class Abrasf
    {
        public const string NS = "http://www.abrasf.org.br/nfse.xsd";
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public Credenciais Credenciais;
        public ComplementoLote ComplementoLote;
        [XmlElement("ComplementoRps")]
        public ComplementoRps[] ComplementoRps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class Credenciais
    {
        public string Senha;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class ComplementoRps
    {
        public string InscricaoEstadualTomador;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
        public Credenciais Credenciais;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(Namespace = Abrasf.NS, IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        DataRecebimento,
        NumeroLote,
        Protocolo,
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        public sbyte Situacao;
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    [XmlType(AnonymousType = true, Namespace = Abrasf.NS)]
    public class ConsultarLoteRpsRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    [XmlType(AnonymousType = true, Namespace = Abrasf.NS)]
    public class ConsultarNfseFaixaEnvioFaixa
    {
        public string NumeroNfseInicial;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class ConsultarNfseFaixaResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class CancelarNfseResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        public object Item;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class RetCancelamento
    {
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS, IsNullable = false)]
    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(Namespace = Abrasf.NS, IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Cep;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public string ItemListaServico;
        public string Discriminacao;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcValoresNfse
    {
        public decimal BaseCalculo;
        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcValoresNfse ValoresNfse;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcNfse
    {
        public tcInfNfse InfNfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
        [XmlAttribute]
        public string versao;
    }
}
