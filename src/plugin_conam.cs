/*
 * Turns a batch of service receipts (RPS) into a pipe-delimited text file written into a folder.
 * BeltaroEnviarLoteRps resolves the file path inside the folder given as the url and opens one
 * writer. Registro10 writes a single header line from it. Registro20 then walks the receipts,
 * writing one type-20 line per receipt and, through Registro30, type-30 lines for its taxes, and
 * ends with the type-90 footer of counts and totals through Registro90. The formatters valor,
 * EditaCnpj, EditaCpf, EditaTelefone and calculaAliquota shape amounts and documents for the
 * lines, and the other service operations answer with Rotinas.OperacaoNaoImplementada.
 */
using nfsecomum;
using nfsetipos;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Funcoes;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao; its only instance field is the delimiter, so each
    /// BeltaroEnviarLoteRps call builds its file from the envio it receives.
    /// </summary>
    public class plugin_conam : IPluginSolucao
    {
        /// <summary>
        /// Value handed back to the caller by Versao.
        /// </summary>
        private const string VERSAONOVA = "4";
        /// <summary>
        /// Tag appended to the log line written at the start of each record writer and of
        /// BeltaroEnviarLoteRps; it is not written to the file.
        /// </summary>
        private const string VERSAO = "v4 25/08/2021";

        /// <summary>
        /// Separator placed between every field of every record line. Field values are concatenated
        /// as they are, with no quoting or escaping.
        /// </summary>
        string delimitador = "|";

        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            // BeltaroEnviarLoteRps treats the url it receives as a folder path and creates the
            // folder when it does not exist.
            producao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
            homologacao = "PASTA_COMPARTILHADA_NO_SERVIDOR";
        }

        /// Método para formatar campo do tipo ALFA
        private string alfa(string valor, int tam)
        {
            // Null becomes empty and the value is trimmed, then cut to tam characters keeping the
            // start, or padded on the right with spaces, so alfa("abc", 5) gives "abc  " and
            // alfa("abcdef", 4) gives "abcd".
            if (valor == null) valor = "";
            else valor = valor.Trim();
            // Enquanto sobrar, ignora
            if (valor.Length > tam) return valor.Substring(0, tam);
            // Se faltar, ajusta com os complementos à direita
            return valor.PadRight(tam, ' ');
        }

        /// Método para formatar dados do tipo NUM
        private string num(int valor, int tam)
        {
            // Formats the integer with ToString and reuses the string overload, so num(42, 5)
            // gives "00042".
            return num(valor.ToString(), tam);
        }
        private string num(string valor, int tam)
        {
            // Same null handling, trimming and cutting as alfa, but padding uses zeros on the
            // left; a value longer than tam keeps its leading characters, so num("123456", 3)
            // gives "123".
            if (valor == null) valor = "";
            else valor = valor.Trim();
            // Enquanto sobrar, ignora
            if (valor.Length > tam) return valor.Substring(0, tam);
            // Se faltar, ajusta com os complementos à esquerda
            return valor.PadLeft(tam, '0');
        }

        /// Método para formatar as datas do lote
        private string data(DateTime valor)
        {
            // Four-digit year, then two-digit month and day with no separators; the record writers
            // use the dd/MM/yyyy form instead.
            return valor.ToString("yyyyMMdd");
        }

        /// Conversão do valor decimal para formatar no padrao do arquivo
        private string valor(decimal valor, string tipo)
        {
            // An unrecognized tipo keeps this default and comes back as "000,00". Each known tipo
            // fixes the zero-padded integer digits with two decimals: "valor" 13, "aliquota" 2,
            // "quantidade" 6, "tributovalor" 7.
            string retorno = "000.00";
            // Vlr Nf,Bc ICMS, ICMS
            if (tipo.Equals("valor"))
                retorno = valor.ToString("0000000000000.00");
            // Aliquota
            else if (tipo.Equals("aliquota"))
                retorno = valor.ToString("00.00");
            // Quantidade
            else if (tipo.Equals("quantidade"))
                retorno = valor.ToString("000000.00");
            // Tributo Valor
            else if (tipo.Equals("tributovalor"))
                retorno = valor.ToString("0000000.00");
            // ToString places the current culture's decimal mark, and replacing a point with a
            // comma gives the comma form in either case. Example: 1234.5 as "valor" becomes
            // "0000000001234.50" and then "0000000001234,50".
            return retorno.Replace(".", ",");
        }

        /// Método para formatar os CPF da NFe (colocação dos zeros na frente)
        public static string EditaCpf(string buf)
        {
            // Only hyphens and dots are removed before padding, and the remaining characters are
            // not checked to be digits.
            buf = buf.Replace("-", "").Replace(".", "");
            String addZeros = "00000000000";
            // Left-pads with zeros to 11 characters, e.g. "123.456-7" strips to "1234567" and
            // becomes "00001234567".
            if (buf.Length < 11) buf = addZeros.Substring(0, 11 - buf.Length) + buf;
            // Once buf has 11 characters the prefix taken here is empty, so the padded value is
            // returned as it stands.
            return addZeros.Substring(0, 11 - buf.Length) + buf;

        }

        /// Método para formatar os CNPJ da NFe (colocação dos zeros na frente)
        public static string EditaCnpj(string buf)
        {
            // Only slashes, dots and hyphens are removed. Any other character stays and counts
            // toward the 14-digit length.
            buf = buf.Replace("/", "").Replace(".", "").Replace("-", "");
            String addZeros = "00000000000000";
            // Example: "12.345.678/0001-9" strips to the 13 characters "1234567800019" and gets
            // one leading zero, giving "01234567800019"; a value of 14 or more characters is
            // returned unpadded.
            if (buf.Length < 14) buf = addZeros.Substring(0, 14 - buf.Length) + buf;
            return buf;

        }

        public string EditaTelefone(string buf)
        {
            // Null, empty or blank phones give an empty field.
            if (string.IsNullOrWhiteSpace(buf)) return "";
            string fone = buf.Trim();
            // Strips parentheses, hyphens, dots and spaces. Other characters, such as letters,
            // stay and make Convert.ToInt64 below throw a FormatException.
            fone = fone.Replace("(", "").Replace(")", "").Replace("-", "").Replace(".", "").Replace(" ", "");
            // Passing through Int64 drops leading zeros, e.g. "(011) 4567-8900" strips to
            // "01145678900" and is written as "1145678900".
            return Convert.ToInt64(fone).ToString();
        }

        /// Gerar Registro 10 (Header)
        private void Registro10(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {

            Log.WriteLine("plugin_conam Registro10 " + VERSAO);

            var tipo = "10";
            var cnpjPrestador = "";
            var dataRpsMaisAntigo = "";
            var dataRpsMaisNovo = "";
            var codigoMovimento = "";
            var inscPrestador = "";
            // The municipal registration and reserved fields are written empty, and the version is
            // the last field of the header.
            var reservado = "";
            var versao = "2.00";

            // The prestador document is written as received, without the zero padding EditaCnpj
            // applies to the tomador's.
            cnpjPrestador = envio.ComplementoLote.DadosPrestador.IdentificacaoPrestador.CpfCnpj.Item;
            // Seeds both the oldest and the newest date from the first receipt, so the batch must
            // hold at least one receipt; an empty ListaRps fails here with an index error.
            DateTime dataRpsMaisAntigoT = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            DateTime dataRpsMaisNovoT = dataRpsMaisAntigoT;
            // One pass finds the earliest and latest DataEmissao across the batch, with the time
            // of day included in the comparison.
            for (int i = 0; i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
            {
                var infRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                if (dataRpsMaisAntigoT > infRps.Rps.DataEmissao)
                    dataRpsMaisAntigoT = infRps.Rps.DataEmissao;
                if (dataRpsMaisNovoT < infRps.Rps.DataEmissao)
                    dataRpsMaisNovoT = infRps.Rps.DataEmissao;

                // codigoMovimento is reset and recomputed for every receipt, so the header carries
                // the value decided by the last receipt in ListaRps.
                codigoMovimento = "1";
                // Precedence: Simples Nacional gives "4"; otherwise retained ISS gives "1";
                // otherwise ExigibilidadeISS 2 or 3 gives "2", 5 or 6 gives "3", and any other
                // value keeps "1".
                if (infRps.OptanteSimplesNacional == 1)
                {
                    codigoMovimento = "4";
                }
                else
                {
                    if (infRps.Servico.IssRetido == 1)
                    {
                        codigoMovimento = "1";
                    }
                    else
                    {
                        switch (infRps.Servico.ExigibilidadeISS)
                        {
                            case 2:
                                codigoMovimento = "2";
                                break;
                            case 3:
                                codigoMovimento = "2";
                                break;
                            case 5:
                                codigoMovimento = "3";
                                break;
                            case 6:
                                codigoMovimento = "3";
                                break;
                            default:
                                break;
                        }
                    }

                }

            }

            // In a custom .NET date format "/" stands for the current culture's date separator, so
            // the separator written depends on the culture the process runs under.
            dataRpsMaisAntigo = dataRpsMaisAntigoT.ToString("dd/MM/yyyy");
            dataRpsMaisNovo = dataRpsMaisNovoT.ToString("dd/MM/yyyy");
            // Header line: type, prestador document, oldest date, newest date, movement code,
            // empty registration, empty reserved field and version.
            txt.WriteLine(tipo + delimitador + cnpjPrestador + delimitador + dataRpsMaisAntigo + delimitador + dataRpsMaisNovo + delimitador + codigoMovimento + delimitador + inscPrestador + delimitador + reservado + delimitador + versao);

        }

        /// Gerar Registro 20 (Detalhe)
        private void Registro20(StreamWriter txt, BeltaroEnviarLoteRpsEnvio envio)
        {

            Log.WriteLine("plugin_conam Registro20 " + VERSAO);

            // Batch accumulators that Registro20 itself passes to Registro90 after the loop.
            // qtdeRegs counts type-20 lines, vlrTotalNfsAcum sums the discounted receipt totals,
            // and the two ISS sums split the ISS into retained and not retained.
            int qtdeRegs = 0;
            decimal vlrTotalNfsAcum = 0;
            decimal vlrTotalIssNotasInformadas = 0;
            decimal vlrTotalIssRetidoTomador = 0;

            var tipo = "20";
            var tipoRPS = "RPS";
            var numeroRPS = "";
            var serieRPS = "";

            var dataEmissao = "";
            var issRetidoTomador = "NAO";
            var codServ = "";
            var discriminacaoServico = "";
            // vlrTotalDeducoes keeps "0,00" on every line, including when a discount is applied
            // below.
            var vlrTotal = "0,00";
            var vlrTotalDeducoes = "0,00";
            var tributos = "";
            var vlrServicos = "0,00";
            var aliqISS = "0,00";
            var vlrISSNormal = "0,00";
            var vlrISSRetido = "0,00";
            var docTomador = "";
            var razaoSocialTomador = "";

            //Endereço Tomador
            var tipoLogradouroTomador = "RUA";
            var enderecoTomador = "";
            var numEndResTomador = "";
            var complementoTomador = "";
            var bairroTomador = "";
            var nomeMunicipioTomador = "";
            var ufEndTomador = "";
            var cepEndTomador = "";
            var foneTomador = "";
            var inscMunicipalTomador = "";

            //Local da Prestação
            var tipoLogradLocPrest = "";
            var enderecoLocalPrestacao = "";
            var numEndResPrestacao = "";
            var complementoPrestacao = "";
            var bairroLocalPrestacao = "";
            var nomeMunicipioPrestacao = "";
            var ufEndPrestacao = "";
            var cepEndPrestacao = "";

            var emailTomador = "";
            //Esses campos não são informados, por isso foram deixados em branco
            var reservado1 = "";
            var reservado2 = "";

            decimal valorServicos;

            // Count and sum of the type-30 lines, written in the footer.
            int qtdeRegs30 = 0;
            decimal vlrTotalTributos = 0;

            // Each receipt writes its type-20 line and then its own type-30 lines, so tax lines
            // always directly follow the receipt they belong to.
            for (int i = 0; i < envio.EnviarLoteRpsEnvio.LoteRps.ListaRps.Length; i++)
            {
                qtdeRegs = qtdeRegs + 1;
                // ComplementoRps is indexed in step with ListaRps, so the i-th complement must
                // describe the i-th receipt.
                numeroRPS = envio.ComplementoRps[i].IdentificacaoRps.Numero;
                serieRPS = envio.ComplementoRps[i].IdentificacaoRps.Serie;
                var infRps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                // Comparing these two municipality codes decides below whether the service
                // location falls back to the tomador's address.
                int codigoMunicipioPrestador = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int codigoMunicipioServicoPrestado = infRps.Servico.CodigoMunicipio;

                // Only the date part is kept.
                dataEmissao = infRps.Rps.DataEmissao.Date.ToString("dd/MM/yyyy");

                //Endereço Prestador
                enderecoLocalPrestacao = envio.ComplementoLote.DadosPrestador.Endereco.Endereco;
                numEndResPrestacao = envio.ComplementoLote.DadosPrestador.Endereco.Numero;
                complementoPrestacao = envio.ComplementoLote.DadosPrestador.Endereco.Complemento;
                bairroLocalPrestacao = envio.ComplementoLote.DadosPrestador.Endereco.Bairro;
                nomeMunicipioPrestacao = envio.ComplementoLote.NomeMunicipioPrestador;
                cepEndPrestacao = envio.ComplementoLote.DadosPrestador.Endereco.Cep;
                ufEndPrestacao = envio.ComplementoLote.DadosPrestador.Endereco.Uf;

                // Cleared for each receipt so a receipt without a tomador, address, contact, rate
                // or service item does not reuse the previous one's values.
                razaoSocialTomador = "";
                docTomador = "";
                inscMunicipalTomador = "";
                codServ = discriminacaoServico = "";
                aliqISS = "0,00";
                enderecoTomador = numEndResTomador = complementoTomador = bairroTomador = "";
                nomeMunicipioTomador = ufEndTomador = cepEndTomador = foneTomador = emailTomador = "";
                tipoLogradLocPrest = "";
                if (infRps.Tomador != null)
                {
                    razaoSocialTomador = infRps.Tomador.RazaoSocial;
                    if (infRps.Tomador.IdentificacaoTomador != null)
                    {
                        inscMunicipalTomador = infRps.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                }

                #region Valores de Serviço, Pis, Cofins, Irrf
                var valores = infRps.Servico.Valores;

                // Example: ValorServicos 1000.00 with DescontoIncondicionado 50.00 becomes 950.00,
                // and both vlrServicos and vlrTotal are written as "0000000000950,00".
                valorServicos = valores.ValorServicos;
                vlrServicos = valor(valorServicos, "valor");

                if(valores.DescontoIncondicionadoSpecified)
                {
                    // The discount is taken out of valorServicos itself, so the rates computed for
                    // the type-30 lines use the discounted base.
                    valorServicos -= valores.DescontoIncondicionado;
                    vlrTotalDeducoes = "0,00";
                }

                vlrServicos = valor(valorServicos, "valor");

                var vlrTotalNfs = valorServicos;

                // ISS goes into either the retained or the normal column, the other column is
                // written as "0,00", and only the matching batch sum grows by ValorIss.
                if (infRps.Servico.IssRetido == 1)
                {
                    issRetidoTomador = "SIM";
                    vlrISSNormal = "0,00";
                    vlrISSRetido = valor(valores.ValorIss, "valor");
                    vlrTotalIssRetidoTomador += valores.ValorIss;
                }
                else
                {
                    issRetidoTomador = "NAO";
                    vlrISSNormal = valor(valores.ValorIss, "valor");
                    vlrISSRetido = "0,00";
                    vlrTotalIssNotasInformadas += valores.ValorIss;
                }

                // Builds a free-text summary of each positive federal tax, formatted with the
                // culture's N2 pattern and followed by two spaces; when none is positive the field
                // stays empty.
                tributos = "";

                if (valores.ValorPis > 0)
                {
                    tributos += "Pis: " + valores.ValorPis.ToString("N2") + "  ";
                }

                if (valores.ValorCofins > 0)
                {
                    tributos += "Cofins: " + valores.ValorCofins.ToString("N2") + "  ";
                }
                if (valores.ValorCsll > 0)
                {
                    tributos += "Csll: " + valores.ValorCsll.ToString("N2") + "  ";
                }
                if (valores.ValorIr > 0)
                {
                    tributos += "Ir: " + valores.ValorIr.ToString("N2") + "  ";
                }
                if (valores.ValorInss > 0)
                {
                    tributos += "Inss: " + valores.ValorInss.ToString("N2") + "  ";
                }

                // vlrTotal reuses the discounted amount, so it equals vlrServicos on each line.
                vlrTotal = valor(vlrTotalNfs, "valor");
                vlrTotalNfsAcum += vlrTotalNfs;

                // Without a specified rate the field stays at the "0,00" set in the reset above.
                if (valores.AliquotaSpecified) aliqISS = valor(valores.Aliquota, "aliquota");
                #endregion

                // Service code and description are taken together and only when the list item is
                // present; a receipt without it writes both fields empty.
                if (envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico != null)
                {
                    codServ = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico;
                    discriminacaoServico = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Discriminacao;
                }

                // Everything from here to the service-location choice runs only for receipts with
                // a tomador. Without a tomador, the line keeps empty tomador fields and uses the
                // prestador address as service location with an empty street type.
                if (infRps.Tomador != null)
                {

                    // A CNPJ is padded to 14 digits and anything else is treated as a CPF and
                    // padded to 11. A tomador without identification leaves the document blank.
                    if (infRps.Tomador.IdentificacaoTomador == null || infRps.Tomador.IdentificacaoTomador.CpfCnpj == null)
                        docTomador = "";
                    else if (infRps.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.CpfCnpj_Cnpj)
                        docTomador = EditaCnpj(infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item);
                    else
                        docTomador = EditaCpf(infRps.Tomador.IdentificacaoTomador.CpfCnpj.Item);

                    // Address and contact are each optional, and a missing block leaves the values
                    // cleared at the start of the receipt.
                    if (infRps.Tomador.Endereco != null)
                    {
                        enderecoTomador = infRps.Tomador.Endereco.Endereco;
                        numEndResTomador = infRps.Tomador.Endereco.Numero;
                        complementoTomador = infRps.Tomador.Endereco.Complemento;
                        bairroTomador = infRps.Tomador.Endereco.Bairro;
                        cepEndTomador = infRps.Tomador.Endereco.Cep;
                        ufEndTomador = infRps.Tomador.Endereco.Uf;
                    }
                    if (infRps.Tomador.Contato != null)
                    {
                        foneTomador = EditaTelefone(infRps.Tomador.Contato.Telefone);
                        emailTomador = infRps.Tomador.Contato.Email;
                    }

                    // The tomador's municipality name comes from the receipt complement, not from
                    // the tomador address.
                    if (envio.ComplementoRps != null)
                    {
                        nomeMunicipioTomador = envio.ComplementoRps[i].NomeMunicipioTomador;
                    }

                    // A foreign tomador (UF "EX") writes "EXTERIOR" in place of both the document
                    // and the municipality name.
                    if (ufEndTomador == "EX")
                    {
                        ufEndTomador = "EX";
                        docTomador = nomeMunicipioTomador = "EXTERIOR";
                    }

                    //Verifica se existe os campos 

                    string tipoLogLocPre;

                    // Each optional service-location field is looked up in the receipt complement
                    // by field name and by the receipt's number, series and type.
                    tipoLogLocPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "TipoLogradouroPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    string logLocPre;

                    logLocPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "LogradouroPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    string numLocPre;

                    numLocPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "NumeroPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    string compLocPre;

                    compLocPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "ComplementoPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    string bairroLocPre;

                    bairroLocPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "BairroPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    string munLocPre;

                    munLocPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "MunicipioPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    string ufLogPre;

                    ufLogPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "UFPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    string cepLocPre;

                    cepLocPre = Funcoes.FunGenericas.BuscaCampoComplementoRps(envio, "CepPrestacao", envio.ComplementoRps[i].IdentificacaoRps.Numero, envio.ComplementoRps[i].IdentificacaoRps.Serie, envio.ComplementoRps[i].IdentificacaoRps.Tipo);

                    // When a street type is supplied, each other location field replaces the
                    // prestador default only when it is non-empty, and a missing field is logged
                    // while the default stays. ComplementoPrestacao is the exception and is copied
                    // even when empty.
                    if (!tipoLogLocPre.Equals(""))
                    {
                        tipoLogradLocPrest = tipoLogLocPre;
                        tipoLogLocPre = "";

                        Log.WriteLine("tipoLogLocPre: " + tipoLogLocPre);
                        if (!logLocPre.Equals(""))
                        {
                            enderecoLocalPrestacao = logLocPre;
                            logLocPre = "";
                        }
                        else
                        {
                            Log.WriteLine("O Campo LogradouroPrestacao obrigatório caso o campo TipoLogradouroPrestacao seja enviado.");
                        }
                        if (!numLocPre.Equals(""))
                        {
                            numEndResPrestacao = numLocPre;
                            numLocPre = "";
                        }
                        else
                        {
                            Log.WriteLine("O Campo NumeroPrestacao obrigatório caso o campo TipoLogradouroPrestacao seja enviado.");
                        }
                        complementoPrestacao = compLocPre;
                        if (!bairroLocPre.Equals(""))
                        {
                            bairroLocalPrestacao = bairroLocPre;
                            bairroLocPre = "";
                        }
                        else
                        {
                            Log.WriteLine("O Campo BairroPrestacao obrigatório caso o campo TipoLogradouroPrestacao seja enviado.");
                        }
                        if (!munLocPre.Equals(""))
                        {
                            nomeMunicipioPrestacao = munLocPre;
                            munLocPre = "";
                        }
                        else
                        {
                            Log.WriteLine("O Campo MunicipioPrestacao obrigatório  caso o campo TipoLogradouroPrestacao seja enviado.");
                        }
                        if (!ufLogPre.Equals(""))
                        {
                            ufEndPrestacao = ufLogPre;
                            ufLogPre = "";
                        }
                        else
                        {
                            Log.WriteLine("O Campo UFPrestacao obrigatório caso o campo TipoLogradouroPrestacao seja enviado.");
                        }
                        if (!cepLocPre.Equals(""))
                        {
                            cepEndPrestacao = cepLocPre;
                            cepLocPre = "";
                        }
                        else
                        {
                            Log.WriteLine("O Campo CepPrestacao obrigatório caso o campo TipoLogradouroPrestacao seja enviado.");
                        }
                    }
                    else
                    {
                        // Without a supplied location, a service performed in a municipality other
                        // than the prestador's is located at the tomador's address with street
                        // type "RUA"; otherwise the prestador address stays and the street type is
                        // empty.
                        if (codigoMunicipioPrestador != codigoMunicipioServicoPrestado)
                        {
                            tipoLogradLocPrest = tipoLogradouroTomador;
                            enderecoLocalPrestacao = enderecoTomador;
                            numEndResPrestacao = numEndResTomador;
                            complementoPrestacao = complementoTomador;
                            bairroLocalPrestacao = bairroTomador;
                            nomeMunicipioPrestacao = nomeMunicipioTomador;
                            cepEndPrestacao = cepEndTomador;
                            ufEndPrestacao = ufEndTomador;
                        }
                        else
                            tipoLogradLocPrest = "";
                    }
                }

                // Logs the same field sequence that the next line writes to the file.
                Log.WriteLine($"JJ1: {tipo}{delimitador}{tipoRPS}{delimitador}{numeroRPS}{delimitador}{serieRPS}{delimitador}{dataEmissao}{delimitador}{issRetidoTomador}{delimitador}{codServ}{delimitador}{discriminacaoServico}{delimitador}{vlrTotal}{delimitador}{vlrTotalDeducoes}{delimitador}{tributos}{delimitador}{vlrServicos}{delimitador}{aliqISS}{delimitador}{vlrISSNormal}{delimitador}{vlrISSRetido}{delimitador}{docTomador}{delimitador}{razaoSocialTomador}{delimitador}{tipoLogradouroTomador}{delimitador}{enderecoTomador}{delimitador}{numEndResTomador}{delimitador}{complementoTomador}{delimitador}{bairroTomador}{delimitador}{nomeMunicipioTomador}{delimitador}{ufEndTomador}{delimitador}{cepEndTomador}{delimitador}{foneTomador}{delimitador}{inscMunicipalTomador}{delimitador}{tipoLogradLocPrest}{delimitador}{enderecoLocalPrestacao}{delimitador}{numEndResPrestacao}{delimitador}{complementoPrestacao}{delimitador}{bairroLocalPrestacao}{delimitador}{nomeMunicipioPrestacao}{delimitador}{ufEndPrestacao}{delimitador}{cepEndPrestacao}{delimitador}{emailTomador}{delimitador}{reservado1}{delimitador}{reservado2}");

                // Detail line of 38 fields in a fixed order. This order is the file layout, so
                // adding or moving a field shifts every later column.
                txt.WriteLine(tipo + delimitador + tipoRPS + delimitador + numeroRPS + delimitador + serieRPS + delimitador + dataEmissao + delimitador + issRetidoTomador + delimitador + codServ + delimitador + discriminacaoServico + delimitador + vlrTotal + delimitador + vlrTotalDeducoes + delimitador + tributos + delimitador + vlrServicos + delimitador + aliqISS + delimitador + vlrISSNormal + delimitador + vlrISSRetido + delimitador + docTomador + delimitador + razaoSocialTomador + delimitador + tipoLogradouroTomador + delimitador + enderecoTomador + delimitador + numEndResTomador + delimitador + complementoTomador + delimitador + bairroTomador + delimitador + nomeMunicipioTomador + delimitador + ufEndTomador + delimitador + cepEndTomador + delimitador + foneTomador + delimitador + inscMunicipalTomador + delimitador + tipoLogradLocPrest + delimitador + enderecoLocalPrestacao + delimitador + numEndResPrestacao + delimitador + complementoPrestacao + delimitador + bairroLocalPrestacao + delimitador + nomeMunicipioPrestacao + delimitador + ufEndPrestacao + delimitador + cepEndPrestacao + delimitador + emailTomador + delimitador + reservado1 + delimitador + reservado2);

                //(Registro 30) Impostos
                var aliq = "0,00";
                // ISS gets a type-30 line only when retained, while PIS, COFINS, CSLL, IR and INSS
                // each get one whenever positive.
                if (infRps.Servico.IssRetido == 1)
                {
                    // Example: a base of 950.00 with ISS 47.50 gives 47.50 * 100 / 950 = 5,
                    // written as "5.00" or "5,00" depending on the culture.
                    aliq = calculaAliquota(valorServicos, valores.ValorIss);
                    Registro30(txt, "ISS", aliq, valor(valores.ValorIss, "tributovalor"));
                    qtdeRegs30 += 1;
                    vlrTotalTributos += valores.ValorIss;
                }
                //PIS,COFINS,CSLL,IR,INSS
                if (valores.ValorPis > 0)
                {
                    aliq = calculaAliquota(valorServicos, valores.ValorPis);
                    Registro30(txt, "PIS", aliq, valor(valores.ValorPis, "tributovalor"));
                    qtdeRegs30 += 1;
                    vlrTotalTributos += valores.ValorPis;
                }
                if (valores.ValorCofins > 0)
                {
                    aliq = calculaAliquota(valorServicos, valores.ValorCofins);
                    Registro30(txt, "COFINS", aliq, valor(valores.ValorCofins, "tributovalor"));
                    qtdeRegs30 += 1;
                    vlrTotalTributos += valores.ValorCofins;
                }
                if (valores.ValorCsll > 0)
                {
                    aliq = calculaAliquota(valorServicos, valores.ValorCsll);
                    Registro30(txt, "CSLL", aliq, valor(valores.ValorCsll, "tributovalor"));
                    qtdeRegs30 += 1;
                    vlrTotalTributos += valores.ValorCsll;
                }
                if (valores.ValorIr > 0)
                {
                    aliq = calculaAliquota(valorServicos, valores.ValorIr);
                    Registro30(txt, "IR", aliq, valor(valores.ValorIr, "tributovalor"));
                    qtdeRegs30 += 1;
                    vlrTotalTributos += valores.ValorIr;
                }
                if (valores.ValorInss > 0)
                {
                    aliq = calculaAliquota(valorServicos, valores.ValorInss);
                    Registro30(txt, "INSS", aliq, valor(valores.ValorInss, "tributovalor"));
                    qtdeRegs30 += 1;
                    vlrTotalTributos += valores.ValorInss;
                }
            }
            //Rodape
            Registro90(txt, qtdeRegs, valor(vlrTotalNfsAcum, "valor"), valor(vlrTotalIssNotasInformadas, "valor"), valor(vlrTotalIssRetidoTomador, "valor"), qtdeRegs30, valor(vlrTotalTributos, "valor"));
        }

        /// Gerar Registro 30 (Impostos)
        private void Registro30(StreamWriter txt, string siglaImposto, string aliquota, string valor)
        {

            Log.WriteLine("plugin_conam Registro30 " + VERSAO);

            var tipo = "30"; // Identificador do registro 
            // Tax line: type, tax acronym, rate from calculaAliquota and amount formatted as
            // "tributovalor".
            txt.WriteLine(tipo + delimitador + siglaImposto + delimitador + aliquota + delimitador + valor);

        }

        /// Gerar Registro 90 (Footer)
        private void Registro90(StreamWriter txt, int quantidadeRegistros, string valorTotalNFS, string valorTotalIssNotasInformadas, string valorTotalIssRetidoTomador, int quantidadeReg30, string valorTotalTributos)
        {

            Log.WriteLine("plugin_conam Registro90 " + VERSAO);

            var tipo = "90"; // Identificador do registro 
            // The canceled total is always written as zero.
            string valorTotalNfsCanceladas = "0,00";
            // Footer field order: receipt count, total of the receipts, ISS not retained, canceled
            // total, ISS retained, count of type-30 lines and total of those taxes.
            txt.WriteLine(tipo + delimitador + quantidadeRegistros + delimitador + valorTotalNFS + delimitador + valorTotalIssNotasInformadas + delimitador + valorTotalNfsCanceladas + delimitador + valorTotalIssRetidoTomador + delimitador + quantidadeReg30 + delimitador + valorTotalTributos);
        }

        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_conam BeltaroEnviarLoteRps " + VERSAO);

            // CreateDirectory also creates any missing parent folders of url.
            if (!Directory.Exists(url))
            {
                Directory.CreateDirectory(url);
            }

            // envio.Arquivo is trimmed and combined with the folder; a rooted name would make
            // Path.Combine drop the folder, and the check below rejects that.
            var url_arquivo = Path.Combine(url, envio.Arquivo.Trim());// Nome do arquivo (podendo criar uma lógica para cada conjunto de arquivos)

            // Adds ".txt" only when the file's own name has no extension; dots in the folder part
            // do not count.
            if(!Path.HasExtension(url_arquivo))
            {
                url_arquivo += ".txt";
            }

            // Resolves the folder to an absolute path ending in exactly one separator, so a
            // sibling folder whose name merely begins with the same text does not pass the prefix
            // test.
            string pastaBase = Path.GetFullPath(url).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A name that climbs out with "..", or an absolute path elsewhere, resolves outside
            // the folder and is refused before any file is opened; the comparison ignores case.
            if (!Path.GetFullPath(url_arquivo).StartsWith(pastaBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Nome de arquivo inválido: " + envio.Arquivo);
            }

            // The header must be written first. Registro20 writes the details, their tax lines and
            // the footer, so nothing may be written after it.
            // The writer is closed even when a record throws, so the file is not left locked.
            using (StreamWriter txt = new StreamWriter(url_arquivo))
            {
                Registro10(txt, envio);
                Registro20(txt, envio);
            }

            // Reports code 00 with the full file path. The reply is built only after the writer is
            // closed, so an exception from a record writer propagates and this reply is not
            // produced.
            resposta = "<EnviarLoteRpsResposta>"
           + "<ListaMensagemRetorno>"
               + "<MensagemRetorno>"
               + "<Codigo>00</Codigo>"
               + "<Mensagem>Arquivo " + url_arquivo + " gerado com sucesso</Mensagem>"
               + "</MensagemRetorno>"
           + "</ListaMensagemRetorno>"
           + "</EnviarLoteRpsResposta>";
        }

        /// <summary>
        /// This method and the query and cancel operations below only return the
        /// Rotinas.OperacaoNaoImplementada response, and each passes the same operation name.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }

        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }

        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }

        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }

        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }

        private void ConsultarSituacao(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarLoteRps");
        }

        /// <summary>
        /// Gives the rate as a percentage of the base, rounded to two decimals. A tax of zero or
        /// less returns the 0.00 default, written with the culture's decimal mark.
        /// </summary>
        public static string calculaAliquota(decimal vlrBase, decimal vlrImposto)
        {
            decimal ALIQUOTA_DEFAULT_ISS = 0.00M;
            decimal vlrAliquota = ALIQUOTA_DEFAULT_ISS;
            if (vlrImposto > 0)
            {
                // The value is rounded through an N2 string that Convert.ToDecimal parses back,
                // both under the current culture. Example: a tax of 15.00 on a base of 1000.00
                // gives 1.5, then "1.50", and is returned as "1.50" or "1,50".
                vlrAliquota = Convert.ToDecimal((vlrImposto * 100 / vlrBase).ToString("N2"));
            }
            return vlrAliquota.ToString();
        }
    }
}
