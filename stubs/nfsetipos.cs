// Stand-in for the invoice host program's library nfsetipos: the batch the host hands to the
// plug-in, with only the members the plug-in reads, as fields that XmlSerializer fills.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public string Arquivo;
        public ComplementoLote ComplementoLote;
        [XmlElement("ComplementoRps")]
        public ComplementoRps[] ComplementoRps;
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
    }

    public class ComplementoLote
    {
        public string NomeMunicipioPrestador;
        public DadosPrestador DadosPrestador;
    }

    public class DadosPrestador
    {
        public IdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class IdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
    }

    public class tcCpfCnpj
    {
        public string Item;
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        CpfCnpj_Cnpj,
        CpfCnpj_Cpf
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

    public class ComplementoRps
    {
        public IdentificacaoRps IdentificacaoRps;
        public string NomeMunicipioTomador;
        /// Named complementary fields, searched by FunGenericas.BuscaCampoComplementoRps.
        [XmlElement("Campo")]
        public CampoComplementar[] Campo;
    }

    public class IdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public int Tipo;
    }

    public class CampoComplementar
    {
        public string Nome;
        public string Valor;
    }

    public class EnviarLoteRpsEnvio
    {
        public LoteRps LoteRps;
    }

    public class LoteRps
    {
        public Rps[] ListaRps;
    }

    public class Rps
    {
        public InfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class InfDeclaracaoPrestacaoServico
    {
        public InfRps Rps;
        public Servico Servico;
        public Tomador Tomador;
        public int OptanteSimplesNacional;
    }

    public class InfRps
    {
        public DateTime DataEmissao;
    }

    public class Servico
    {
        public Valores Valores;
        public int IssRetido;
        public string ItemListaServico;
        public string Discriminacao;
        public int CodigoMunicipio;
        public int ExigibilidadeISS;
    }

    public class Valores
    {
        public decimal ValorServicos;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal ValorIss;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
    }

    public class Tomador
    {
        public IdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public Contato Contato;
    }

    public class IdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class Contato
    {
        public string Telefone;
        public string Email;
    }

    // Nothing of these is read by the plug-in.
    public class BeltaroConsultarLoteRpsEnvio { }
    public class BeltaroCancelarNfseEnvio { }
    public class BeltaroConsultarNfseEnvio { }
    public class BeltaroConsultarNfseRpsEnvio { }
}
