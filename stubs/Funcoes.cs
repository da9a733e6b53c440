// Stand-in for the invoice host program's library Funcoes, with only the member the plug-in uses.
using nfsetipos;

namespace Funcoes
{
    public static class FunGenericas
    {
        /// Value of the complementary field campo of the receipt numero/serie/tipo, or "" when
        /// there is no such receipt or field.
        public static string BuscaCampoComplementoRps(BeltaroEnviarLoteRpsEnvio envio, string campo, string numero, string serie, int tipo)
        {
            if (envio.ComplementoRps == null) return "";
            foreach (var complemento in envio.ComplementoRps)
            {
                var id = complemento.IdentificacaoRps;
                if (id == null || id.Numero != numero || id.Serie != serie || id.Tipo != tipo || complemento.Campo == null) continue;
                foreach (var item in complemento.Campo)
                {
                    if (item.Nome == campo) return item.Valor ?? "";
                }
            }
            return "";
        }
    }
}
