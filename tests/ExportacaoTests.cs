using nfsecomum;
using nfsetipos;
using plugins;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace tests
{
    public class ExportacaoTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own plug-in, and the
        /// constructor's culture is set before the test runs.
        /// </summary>
        readonly IPluginSolucao plugin = new plugin_conam();

        public ExportacaoTests()
        {
            // The host runs in pt-BR, and the file's numbers follow the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        }

        /// <summary>
        /// Builds a receipt dated 20/08/2021 with no tomador. Its service municipality 3550308
        /// equals the provider's, so the place of service is the provider's address unless a test
        /// changes it.
        /// </summary>
        static Rps NovoRps(decimal valorServicos, decimal valorIss, int issRetido)
        {
            return new Rps
            {
                InfDeclaracaoPrestacaoServico = new InfDeclaracaoPrestacaoServico
                {
                    Rps = new InfRps { DataEmissao = new DateTime(2021, 8, 20) },
                    OptanteSimplesNacional = 2,
                    Servico = new Servico
                    {
                        IssRetido = issRetido,
                        ExigibilidadeISS = 1,
                        CodigoMunicipio = 3550308,
                        Valores = new Valores { ValorServicos = valorServicos, ValorIss = valorIss }
                    }
                }
            };
        }

        /// <summary>
        /// Builds a tomador with only a name and a document, no address or contact; the export
        /// still writes RUA as the address type.
        /// </summary>
        static Tomador NovoTomador(string documento, ItemChoiceType tipo)
        {
            return new Tomador
            {
                RazaoSocial = "CLIENTE",
                IdentificacaoTomador = new IdentificacaoTomador { CpfCnpj = new tcCpfCnpj { Item = documento, ItemElementName = tipo } }
            };
        }

        static BeltaroEnviarLoteRpsEnvio NovoLote(params Rps[] lista)
        {
            var complementos = new ComplementoRps[lista.Length];
            for (int i = 0; i < lista.Length; i++)
                complementos[i] = new ComplementoRps { IdentificacaoRps = new IdentificacaoRps { Numero = (i + 1).ToString(), Serie = "A", Tipo = 1 }, NomeMunicipioTomador = "MUN" + (i + 1) };
            return new BeltaroEnviarLoteRpsEnvio
            {
                Arquivo = "lote" + Guid.NewGuid().ToString("N"),
                ComplementoLote = new ComplementoLote
                {
                    NomeMunicipioPrestador = "SAO PAULO",
                    DadosPrestador = new DadosPrestador
                    {
                        IdentificacaoPrestador = new IdentificacaoPrestador { CpfCnpj = new tcCpfCnpj { Item = "12345678000195" } },
                        Endereco = new tcEndereco { Endereco = "AV PAULISTA", Numero = "1000", Complemento = "CJ 12", Bairro = "BELA VISTA", Cep = "01310100", Uf = "SP", CodigoMunicipio = 3550308 }
                    }
                },
                ComplementoRps = complementos,
                EnviarLoteRpsEnvio = new EnviarLoteRpsEnvio { LoteRps = new LoteRps { ListaRps = lista } }
            };
        }

        /// Exports the batch into the folder RetornaURLs gives and returns the file's lines.
        string[] Exporta(BeltaroEnviarLoteRpsEnvio envio)
        {
            string producao = "", homologacao = "", resposta = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            plugin.BeltaroEnviarLoteRps(envio, producao, null, ref resposta);
            // Arquivo has no extension here, so the plug-in's file is the folder plus Arquivo plus
            // .txt.
            string arquivo = Path.Combine(producao, envio.Arquivo + ".txt");
            // Code 00 marks success; the not-implemented answer carries 99.
            Assert.Contains("<Codigo>00</Codigo>", resposta);
            var linhas = File.ReadAllLines(arquivo);
            // Deleted so that files do not pile up in the shared folder.
            File.Delete(arquivo);
            return linhas;
        }

        [Fact]
        public void ExportaCabecalhoDetalhesImpostosERodape()
        {
            var retido = NovoRps(1000m, 50m, 1);
            retido.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = 6.5m;
            retido.InfDeclaracaoPrestacaoServico.Tomador = NovoTomador("1234567000195", ItemChoiceType.CpfCnpj_Cnpj);
            var normal = NovoRps(400m, 20m, 2);
            normal.InfDeclaracaoPrestacaoServico.Tomador = NovoTomador("1234567890", ItemChoiceType.CpfCnpj_Cpf);

            Assert.Equal(new[]
            {
                "10|12345678000195|20/08/2021|20/08/2021|1|||2.00",
                "20|RPS|1|A|20/08/2021|SIM|||0000000001000,00|0,00|Pis: 6,50  |0000000001000,00|0,00|0,00|0000000000050,00|01234567000195|CLIENTE|RUA|||||MUN1||||||AV PAULISTA|1000|CJ 12|BELA VISTA|SAO PAULO|SP|01310100|||",
                "30|ISS|5,00|0000050,00",
                "30|PIS|0,65|0000006,50",
                "20|RPS|2|A|20/08/2021|NAO|||0000000000400,00|0,00||0000000000400,00|0,00|0000000000020,00|0,00|01234567890|CLIENTE|RUA|||||MUN2||||||AV PAULISTA|1000|CJ 12|BELA VISTA|SAO PAULO|SP|01310100|||",
                "90|2|0000000001400,00|0000000000020,00|0,00|0000000000050,00|2|0000000000056,50",
            }, Exporta(NovoLote(retido, normal)));
        }

        [Fact]
        public void OutrasOperacoesNaoImplementadas()
        {
            var respostas = new string[5];
            plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "", null, 1, 0, ref respostas[0]);
            plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio(), "", null, ref respostas[1]);
            plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "", null, ref respostas[2]);
            plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "", null, ref respostas[3]);
            plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio(), "", null, ref respostas[4]);
            Assert.All(respostas, resposta => Assert.Contains("não implementada", resposta));
        }

        // Header: the batch's earliest and latest dates, and the last receipt's movement code.
        [Theory]
        [InlineData(1, 1, 2, "4")]
        [InlineData(2, 1, 2, "1")]
        [InlineData(2, 2, 3, "2")]
        [InlineData(2, 2, 5, "3")]
        public void CabecalhoTemDatasECodigoDeMovimento(int optanteSimples, int issRetido, int exigibilidade, string codigo)
        {
            // With dates 22, 20 and 25, the header's 20 comes from the middle receipt and 25 from
            // the last, so it is not just the first and last. Only the last receipt gets the row's
            // parameters, which fix the movement code.
            var lista = new[] { NovoRps(100m, 5m, 2), NovoRps(100m, 5m, 2), NovoRps(100m, 5m, 2) };
            lista[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao = new DateTime(2021, 8, 22);
            lista[2].InfDeclaracaoPrestacaoServico.Rps.DataEmissao = new DateTime(2021, 8, 25);
            var ultimo = lista[2].InfDeclaracaoPrestacaoServico;
            ultimo.OptanteSimplesNacional = optanteSimples;
            ultimo.Servico.IssRetido = issRetido;
            ultimo.Servico.ExigibilidadeISS = exigibilidade;
            Assert.Equal("10|12345678000195|20/08/2021|25/08/2021|" + codigo + "|||2.00", Exporta(NovoLote(lista))[0]);
        }

        // Values: the unconditional discount gives the net value, which is also the rate's base.
        [Fact]
        public void DescontoIncondicionadoDaOValorLiquido()
        {
            // Services of 1000 less a discount of 100 give 900 as both value and net value. The
            // ISS line's rate is then 45/900 = 5,00, and the footer total is 900.
            var rps = NovoRps(1000m, 45m, 1);
            rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = 100m;
            rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = true;
            var linhas = Exporta(NovoLote(rps));
            Assert.StartsWith("20|RPS|1|A|20/08/2021|SIM|||0000000000900,00|0,00||0000000000900,00|", linhas[1]);
            Assert.Equal("30|ISS|5,00|0000045,00", linhas[2]);
            Assert.StartsWith("90|1|0000000000900,00|", linhas[3]);
        }

        [Fact]
        public void RodapeContaESomaAsLinhas30()
        {
            var rps = NovoRps(1000m, 50m, 2);
            var valores = rps.InfDeclaracaoPrestacaoServico.Servico.Valores;
            valores.ValorCofins = 30m;
            valores.ValorCsll = 10m;
            valores.ValorIr = 15m;
            valores.ValorInss = 110m;
            Assert.Equal(new[]
            {
                "30|COFINS|3,00|0000030,00",
                "30|CSLL|1,00|0000010,00",
                "30|IR|1,50|0000015,00",
                "30|INSS|11,00|0000110,00",
                "90|1|0000000001000,00|0000000000050,00|0,00|0000000000000,00|4|0000000000165,00",
            }, Exporta(NovoLote(rps)).Skip(2));
        }

        [Fact]
        public void CalculaAliquotaArredondaEZeraSemImposto()
        {
            // Tax 10 on base 300 is 3,333 percent, rounded to 3,33; zero tax gives 0,00. The comma
            // comes from pt-BR.
            Assert.Equal("3,33", plugin_conam.calculaAliquota(300m, 10m));
            Assert.Equal("0,00", plugin_conam.calculaAliquota(300m, 0m));
        }

        // Registro20: a receipt reuses nothing of the one before it.
        [Fact]
        public void RpsSemTomadorAliquotaOuItemNaoHerdaOsDoAnterior()
        {
            // The first receipt has a rate, service item, description, another municipality, an
            // address and a contact. The second has none of these and no tomador.
            var completo = NovoRps(1000m, 50m, 2);
            var servico = completo.InfDeclaracaoPrestacaoServico.Servico;
            servico.Valores.Aliquota = 5m;
            servico.Valores.AliquotaSpecified = true;
            servico.ItemListaServico = "1.07";
            servico.Discriminacao = "SUPORTE";
            servico.CodigoMunicipio = 3509502;
            var tomador = completo.InfDeclaracaoPrestacaoServico.Tomador = NovoTomador("1234567890", ItemChoiceType.CpfCnpj_Cpf);
            tomador.Endereco = new tcEndereco { Endereco = "RUA B", Numero = "2", Bairro = "CENTRO", Cep = "13010000", Uf = "SP" };
            tomador.Contato = new Contato { Telefone = "1932324455", Email = "a@b.c" };

            Assert.Equal("20|RPS|2|A|20/08/2021|NAO|||0000000000400,00|0,00||0000000000400,00|0,00|0000000000020,00|0,00|||RUA|||||||||||AV PAULISTA|1000|CJ 12|BELA VISTA|SAO PAULO|SP|01310100|||",
                Exporta(NovoLote(completo, NovoRps(400m, 20m, 2)))[2]);
        }

        // Place of service: the complementary fields, else the tomador's address in another municipality.
        [Fact]
        public void LocalDaPrestacao()
        {
            var campos = NovoRps(100m, 5m, 2);
            campos.InfDeclaracaoPrestacaoServico.Tomador = NovoTomador("1", ItemChoiceType.CpfCnpj_Cpf);
            var outroMunicipio = NovoRps(100m, 5m, 2);
            outroMunicipio.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = 3509502;
            outroMunicipio.InfDeclaracaoPrestacaoServico.Tomador = NovoTomador("2", ItemChoiceType.CpfCnpj_Cpf);
            outroMunicipio.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco { Endereco = "RUA B", Numero = "2", Complemento = "C", Bairro = "CENTRO", Cep = "13010000", Uf = "SP" };
            var envio = NovoLote(campos, outroMunicipio);
            // Only the first complement gets fields. Type, street and district of the place
            // replace the provider's, its number, city, state and CEP stay, and its complement is
            // left blank.
            envio.ComplementoRps[0].Campo = new[]
            {
                new CampoComplementar { Nome = "TipoLogradouroPrestacao", Valor = "AV" },
                new CampoComplementar { Nome = "LogradouroPrestacao", Valor = "BRASIL" },
                new CampoComplementar { Nome = "BairroPrestacao", Valor = "JARDIM" },
            };
            var linhas = Exporta(envio);
            Assert.EndsWith("|AV|BRASIL|1000||JARDIM|SAO PAULO|SP|01310100|||", linhas[1]);
            // The second receipt's service municipality 3509502 differs from the provider's, so
            // the place is the tomador's address, with the complement's MUN2 as city.
            Assert.EndsWith("|RUA|RUA B|2|C|CENTRO|MUN2|SP|13010000|||", linhas[2]);
        }

        [Fact]
        public void TomadorEstrangeiroEhExterior()
        {
            var rps = NovoRps(100m, 5m, 2);
            rps.InfDeclaracaoPrestacaoServico.Tomador = NovoTomador("123", ItemChoiceType.CpfCnpj_Cnpj);
            rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco { Uf = "EX" };
            // After the split, index 15 is the tomador's document and 22 its municipality; with
            // state EX both become EXTERIOR.
            var campos = Exporta(NovoLote(rps))[1].Split('|');
            Assert.Equal("EXTERIOR", campos[15]);
            Assert.Equal("EXTERIOR", campos[22]);
        }

        [Fact]
        public void TomadorSemIdentificacaoDeixaODocumentoEmBranco()
        {
            var rps = NovoRps(100m, 5m, 2);
            rps.InfDeclaracaoPrestacaoServico.Tomador = new Tomador { RazaoSocial = "CLIENTE" };
            var campos = Exporta(NovoLote(rps))[1].Split('|');
            // With no IdentificacaoTomador the document field is empty, but the name is still
            // written.
            Assert.Equal("", campos[15]);
            Assert.Equal("CLIENTE", campos[16]);
        }

        // Tomador: document and phone lose their marks.
        [Fact]
        public void EditaCnpjRetiraOHifen()
        {
            // Dots, slash and hyphen are all dropped.
            Assert.Equal("12345678000195", plugin_conam.EditaCnpj("12.345.678/0001-95"));
        }

        [Fact]
        public void EditaTelefoneRetiraOEspaco()
        {
            // Parentheses, space and hyphen are dropped, and so is the area code's leading zero:
            // 011 becomes 11.
            Assert.Equal("1155551234", new plugin_conam().EditaTelefone("(011) 5555-1234"));
        }

        // File name: ".txt" only when the file's own name has no extension.
        [Fact]
        public void PastaComPontoNaoImpedeAExtensao()
        {
            // The folder's own name has a dot, so the extension check must look at Arquivo alone.
            // The folder does not exist beforehand; the plug-in writes into it, and finally
            // removes it with its files.
            string pasta = "saida" + Guid.NewGuid().ToString("N") + ".nfse", resposta = "";
            try
            {
                var envio = NovoLote(NovoRps(400m, 20m, 2));
                envio.Arquivo = "lote1";
                plugin.BeltaroEnviarLoteRps(envio, pasta, null, ref resposta);
                envio.Arquivo = "lote1.csv";
                plugin.BeltaroEnviarLoteRps(envio, pasta, null, ref resposta);
                // lote1 gets .txt, while lote1.csv keeps its own extension.
                Assert.Equal(new[] { "lote1.csv", "lote1.txt" }, Array.ConvertAll(Directory.GetFiles(pasta), f => Path.GetFileName(f)).OrderBy(f => f));
            }
            finally
            {
                Directory.Delete(pasta, true);
            }
        }

        [Fact]
        public void NomeForaDaPastaEhRecusado()
        {
            string producao = "", homologacao = "", resposta = "", nome = "fora" + Guid.NewGuid().ToString("N");
            plugin.RetornaURLs(ref producao, ref homologacao);
            var envio = NovoLote(NovoRps(100m, 5m, 2));
            envio.Arquivo = "../" + nome;
            // A name that climbs out of the folder makes the plug-in throw ArgumentException
            // instead of writing.
            Assert.Throws<ArgumentException>(() => plugin.BeltaroEnviarLoteRps(envio, producao, null, ref resposta));
            // Also checks that no file of that name appeared in the current directory.
            Assert.False(File.Exists(nome + ".txt"));
        }
    }
}
