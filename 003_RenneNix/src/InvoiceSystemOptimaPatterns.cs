/*
 * Builds complete row dictionaries for five record layouts. It starts from whatever column values
 * a caller supplies and fills each missing column with a default taken from a static pattern
 * dictionary. Each public getter pairs one pattern with either the caller's dictionary or a new
 * empty one and passes both to GetPattern, which adds the absent keys in place and returns that
 * same dictionary. The patterns are shared, mutable static fields read on every call, so a change
 * to one alters the defaults every later call receives. Supplied values always win over pattern
 * values, supplied nulls included.
 */
using System;
using System.Collections.Generic;

namespace RenneNix
{
    /// <summary>
    /// All members are static, so nothing lives on an instance; every call works through the static
    /// pattern fields and the getters that merge them.
    /// </summary>
    class InvoiceSystemOptimaPatterns
    {
        /// <summary>
        /// Default columns for a document header, keyed by TrN_ names, with values that are null,
        /// int, double or string. The collection initializer calls Add for each entry, so a
        /// repeated key would throw the first time the class is used. The totals agree:
        /// TrN_RazemNetto 29.52 plus TrN_RazemVAT 6.79 gives TrN_RazemBrutto 36.31, and the Wal
        /// totals carry the same figures with TrN_KursL and TrN_KursM both 1. Dates are stored as
        /// plain strings, not DateTime values.
        /// </summary>
        public static Dictionary<String, object> PATTERN_TRA_NAG = new Dictionary<String, object>
        {
            { "TrN_RelTrNId", null },
            { "TrN_FVMarza", null },
            { "TrN_FVMarzaRodzaj", null },
            { "TrN_DDfId", 17 },
            { "TrN_TypDokumentu", 308 },
            { "TrN_ZwrId", null },
            { "TrN_ZwrIdWZKK", null },
            { "TrN_FaId", null },
            { "TrN_NumerNr", 7 },
            { "TrN_NumerString", "RO/@numerS/2018" },
            { "TrN_NumerPelny", "RO/7/2018" },
            { "TrN_Bufor", 1 },
            { "TrN_Anulowany", 0 },
            { "TrN_VaNId", null },
            { "TrN_DataDok", "2018-10-25 00:00:00.000" },
            { "TrN_DataWys", "2018-10-25 00:00:00.000" },
            { "TrN_DataOpe", "2018-10-25 00:00:00.000" },
            { "TrN_NumerObcy", "" },
            { "TrN_DataKur", "2018-10-25 00:00:00.000" },
            { "TrN_NumerPelnyPrw", "" },
            { "TrN_TaxFreePotwierdzony", 0 },
            { "TrN_Korekta", 0 },
            { "TrN_Fiskalna", 0 },
            { "TrN_FiskalnaErr", null },
            { "TrN_StatusString", null },
            { "TrN_StatusInt", 0 },
            { "TrN_RabatPromocyjny", null },
            { "TrN_RabatKorekta", null },
            { "TrN_Detal", 0 },
            { "TrN_Rodzaj", 308000 },
            { "TrN_PodmiotTyp", 1 },
            { "TrN_PodID", 3 },
            { "TrN_PodNazwa1", "" },
            { "TrN_PodNazwa2", "" },
            { "TrN_PodNazwa3", "" },
            { "TrN_PodKraj", "" },
            { "TrN_PodWojewodztwo", "" },
            { "TrN_PodPowiat", "" },
            { "TrN_PodGmina", "" },
            { "TrN_PodUlica", "" },
            { "TrN_PodNrDomu", "" },
            { "TrN_PodNrLokalu", "" },
            { "TrN_PodMiasto", "" },
            { "TrN_PodKodPocztowy", "" },
            { "TrN_PodPoczta", "" },
            { "TrN_PodAdres2", "" },
            { "TrN_PodNipKraj", "" },
            { "TrN_PodNipE", "" },
            { "TrN_PodmiotGLN", "" },
            { "TrN_Finalny", 1 },
            { "TrN_PodatekVat", 1 },
            { "TrN_Pesel", "" },
            { "TrN_Export", 0 },
            { "TrN_ZwolnionyZAkcyzy", 0 },
            { "TrN_OdbiorcaTyp", 1 },
            { "TrN_OdbID", 3 },
            { "TrN_OdbNazwa1", "" },
            { "TrN_OdbNazwa2", "" },
            { "TrN_OdbNazwa3", "" },
            { "TrN_OdbKraj", "" },
            { "TrN_OdbWojewodztwo", "" },
            { "TrN_OdbPowiat", "" },
            { "TrN_OdbGmina", "" },
            { "TrN_OdbUlica", "" },
            { "TrN_OdbNrDomu", "" },
            { "TrN_OdbNrLokalu", "" },
            { "TrN_OdbMiasto", "" },
            { "TrN_OdbKodPocztowy", "" },
            { "TrN_OdbPoczta", "" },
            { "TrN_OdbAdres2", "" },
            { "TrN_OdbNipKraj", "" },
            { "TrN_OdbNipE", "" },
            { "TrN_OdbiorcaGLN", "" },
            { "TrN_OdbiorcaDocTyp", null },
            { "TrN_OdbDocID", null },
            { "TrN_OdbTelefon", "" },
            { "TrN_OdbEmail", "" },
            { "TrN_PlatnikTyp", 1 },
            { "TrN_PlatnikID", 3 },
            { "TrN_FADokumentDostawy", 0 },
            { "TrN_FinalnyWegiel", 0 },
            { "TrN_NrListuPrzewozowego", "" },
            { "TrN_KatID", null },
            { "TrN_Kategoria", "" },
            { "TrN_FPlId", 3 },
            { "TrN_Termin", "" },
            { "TrN_TerminZwrotuKaucji", "" },
            { "TrN_RazemNetto", 29.52 },
            { "TrN_RazemVAT", 6.79 },
            { "TrN_RazemBrutto", 36.31 },
            { "TrN_WartoscZakupu", 0 },
            { "TrN_RazemNettoWal", 29.52 },
            { "TrN_RazemVATWal", 6.79 },
            { "TrN_RazemBruttoWal", 36.31 },
            { "TrN_Waluta", "" },
            { "TrN_KursNumer", 3 },
            { "TrN_KursL", 1 },
            { "TrN_KursM", 1 },
            { "TrN_PlatElemWalSys", 0 },
            { "TrN_VatDlaDokWal", 0 },
            { "TrN_PlatKaucje", 0 },
            { "TrN_PodmiotZalTyp", null },
            { "TrN_PodZalId", null },
            { "TrN_BlokadaPlatnosci", 1 },
            { "TrN_MagZrdId", 1 },
            { "TrN_MagDocId", null },
            { "TrN_TypNB", 2 },
            { "TrN_Rabat", 0 },
            { "TrN_RabatWartosc", 0 },
            { "TrN_Odebral", "" },
            { "TrN_Opis", "" },
            { "TrN_ZwroconoCalaIlosc", 1 },
            { "TrN_NotaKorPrzed", "" },
            { "TrN_NotaKorPo", "" },
            { "TrN_TrSTyp", 0 },
            { "TrN_DekId", null },
            { "TrN_TS_Export", null },
            { "TrN_ImportAppId", null },
            { "TrN_OpeZalID", 1 },
            { "TrN_StaZalId", 1 },
            { "TrN_TS_Zal", "" },
            { "TrN_OpeModID", 1 },
            { "TrN_StaModId", 1 },
            { "TrN_TS_Mod", "" },
            { "TrN_OpeModKod", "" },
            { "TrN_OpeModNazwisko", "" },
            { "TrN_OpeZalKod", "" },
            { "TrN_OpeZalNazwisko", "" },
            { "TrN_GIDTyp", null },
            { "TrN_GIDFirma", null },
            { "TrN_GIDNumer", null },
            { "TrN_GIDLp", null },
            { "TrN_eSklepID", null },
            { "TrN_NieOkreslonaWartoscKor", null },
            { "TrN_OFFPrawoDoFAPA", null },
            { "TrN_OFFPrawoDoAnulowania", null },
            { "TrN_OFFExportMag", null },
            { "TrN_Centrala", 0 },
            { "TrN_KodTransakcji", "" },
            { "TrN_IsNId", null },
            { "TrN_DataTransportu", "" },
            { "TrN_KodKraju", "" },
            { "TrN_DabId", null },
            { "TrN_DataEFaktura", null },
            { "TrN_OpeWysylajacy", null },
            { "TrN_EFakturaGUID", null },
            { "TrN_DataPtwTaxFree", null },
            { "TrN_PreDekID", null },
            { "TrN_TrybNettoVAT", 0 },
            { "TrN_AkcyzaMiejsceOdbioru", null },
            { "TrN_AkcyzaMiejsceWydania", "" },
            { "TrN_AkcyzaDataRozpoczeciaPrzem", null },
            { "TrN_AkcyzaDataOdbioruOd", null },
            { "TrN_AkcyzaDataOdbioruDo", null },
            { "TrN_Srw", null },
            { "TrN_PARodzajKor", 0 },
            { "TrN_MetodaKasowa", 0 },
            { "TrN_KorektaZTytulu", "" },
            { "TrN_EdycjaTabelkiVAT", 0 },
            { "TrN_PlatnoscNaWZ", 0 },
            { "TrN_BzpId", 0 },
            { "TrN_RezerwacjaWew", 0 },
            { "TrN_PAFACzesciowe", 0 },
            { "TrN_AktualizacjaCenyZakKor", 0 },
            { "TrN_StawkaNPOO", 0 },
            { "TrN_WartoscOO", 0 },
            { "TrN_AwizoId", 0 },
            { "TrN_DokMOSMMId", 0 },
            { "TrN_ZakID", null },
            { "TrN_PunktyZam", 0 },
            { "TrN_PunktyZap", 0 },
        };

        /// <summary>
        /// Default columns for one document line, keyed by TrE_ names. The line amounts are
        /// consistent with price, quantity and rate: TrE_CenaW 9.76 times TrE_Ilosc 2 gives
        /// TrE_WartoscNetto 19.52, and 19.52 plus 23 percent (TrE_Stawka 23) is 24.0096, shown as
        /// TrE_WartoscBrutto 24.01. A few keys begin with Tre_ rather than TrE_. With a default,
        /// case-sensitive comparer, a caller must use that exact spelling, or the default is added
        /// alongside the caller's entry.
        /// </summary>
        public static Dictionary<String, object> PATTERN_TRA_ELEM = new Dictionary<String, object>
        {
            { "TrE_TrEID", 13 },
            { "TrE_TrNId", 7 },
            { "TrE_ZwrId", null },
            { "TrE_TrEIdProd", null },
            { "TrE_PdRId", null },
            { "TrE_Lp", 1 },
            { "TrE_LpPow", 1 },
            { "TrE_LpPowRel", null },
            { "TrE_TypDokumentu", 308 },
            { "TrE_Aktywny", 1 },
            { "TrE_DataDok", "2018-10-25 00:00:00.000" },
            { "TrE_RabatPromocyjny", null },
            { "TrE_RabatKorekta", null },
            { "TrE_Promocje", null },
            { "TrE_DataOpe", "2018-10-25 00:00:00.000" },
            { "TrE_PodmiotTyp", 1 },
            { "TrE_PodID", 3 },
            { "TrE_KatID", null },
            { "TrE_TwrId", 1 },
            { "TrE_MagId", 1 },
            { "TrE_TwrNazwa", "Kebelek" },
            { "TrE_TwrEAN", "" },
            { "TrE_TwrNumerKat", "" },
            { "TrE_TwrKod", "KABELUSB" },
            { "TrE_TwrOpis", "" },
            { "TrE_TwrSWW", "" },
            { "TrE_TwrTyp", 1 },
            { "TrE_TwrKodDostawcy", "" },
            { "TrE_Stawka", 23 },
            { "TrE_Flaga", 2 },
            { "TrE_Zrodlowa", 0 },
            { "TrE_TwCNumer", 5 },
            { "TrE_TypNB", 2 },
            { "TrE_Cena0", 9.76 },
            { "TrE_Rabat", 0 },
            { "TrE_CenaW", 9.76 },
            { "TrE_Waluta", "PLN" },
            { "TrE_Kaucja", 0 },
            { "TrE_WyborDostaw", 0 },
            { "TrE_KursNumer", 3 },
            { "TrE_KursL", 1 },
            { "TrE_KursM", 1 },
            { "TrE_CenaT", 9.76 },
            { "TrE_Ilosc", 2 },
            { "TrE_IloscKW", 0 },
            { "TrE_Jm", "szt" },
            { "TrE_JmZ", "szt" },
            { "TrE_JmCalkowite", 0 },
            { "TrE_JMPrzelicznikL", 1 },
            { "TrE_JMPrzelicznikM", 1 },
            { "TrE_IloscJM", 2 },
            { "TrE_IloscJMKW", 0 },
            { "TrE_WartoscNetto", 19.52 },
            { "TrE_WartoscBrutto", 24.01 },
            { "TrE_WartoscZakupu", 0 },
            { "TrE_KosztUslugi", 0 },
            { "TrE_KosztKGO", 0 },
            { "Tre_AkcyzaJMPomPrzelicznikL", 1 },
            { "Tre_AkcyzaJMPomPrzelicznikM", 1 },
            { "TrE_AkcyzaOpal", 0 },
            { "TrE_AkcyzaStawka", 0 },
            { "TrE_Akcyza_DeAId", null },
            { "TrE_Akcyza_Kod", "" },
            { "TrE_Akcyza_Wartosc", "" },
            { "Tre_OdwrotneObciazenie", 0 },
            { "TrE_KodCN", "" },
            { "TrE_WartoscZakupuWylicz", 0 },
            { "TrE_Cena0WD", 9.76 },
            { "TrE_CenaWWD", 9.76 },
            { "TrE_WartoscNettoWal", 19.52 },
            { "TrE_WartoscBruttoWal", 24.01 },
            { "TrE_WartoscTymczasowa", null },
            { "TrE_Atr1_DeAId", null },
            { "TrE_Atr1_Kod", "" },
            { "TrE_Atr1_Wartosc", "" },
            { "TrE_Atr2_DeAId", null },
            { "TrE_Atr2_Kod", "" },
            { "TrE_Atr2_Wartosc", "" },
            { "TrE_Atr3_DeAId", null },
            { "TrE_Atr3_Kod", "" },
            { "TrE_Atr3_Wartosc", "" },
            { "TrE_Atr4_DeAId", null },
            { "TrE_Atr4_Kod", "" },
            { "TrE_Atr4_Wartosc", "" },
            { "TrE_Atr5_DeAId", null },
            { "TrE_Atr5_Kod", "" },
            { "TrE_Atr5_Wartosc", "" },
            { "TrE_Prog", 0 },
            { "TrE_UpustTyp", 0 },
            { "TrE_Upust", 0 },
            { "TrE_UpustKnt", 0 },
            { "TrE_UpustKntTyp", 0 },
            { "TrE_IFA24Mag", 0 },
            { "TrE_IFA24", 0 },
            { "TrE_ZTwID", 0 },
            { "TrE_ZestawWiazanie", 0 },
            { "TrE_ZTwGlowny", 0 },
            { "TrE_ZTwKod", "" },
            { "TrE_ZTwIlosc", 0 },
            { "TrE_DoZwrotu", 0 },
            { "TrE_UslugaZlozonaId", 0 },
            { "TrE_UslugaZlozona", 0 },
            { "TrE_PATrEId", 0 },
            { "TrE_KWRoznicaKursowa", 0 },
            { "Tre_CenaZCzteremaMiejscami", 0 },

        };

        /// <summary>
        /// Default columns for one VAT summary row. Every amount starts at 0.0 as a double, while
        /// TrV_Stawka is null, so a caller that supplies no rate gets null there rather than a
        /// number.
        /// </summary>
        public static Dictionary<String, object> PATTERN_TRA_VAT = new Dictionary<String, object>
        {
            { "TrV_TrVID", 0 },
            { "TrV_TrNID", 0 },
            { "TrV_TrNidFinalna", null },
            { "TrV_Stawka", null },
            { "TrV_Flaga", 2 },
            { "TrV_Zrodlowa", 0 },
            { "TrV_Netto", 0.0 },
            { "TrV_VAT", 0.0 },
            { "TrV_NettoWal", 0.0 },
            { "TrV_VATWal", 0.0 },
            { "TrV_Typ", 0 }
        };

        /// <summary>
        /// Default columns for a document attribute row. GetDokAtrybuty passes no caller values, so
        /// each row it returns carries exactly these defaults, including an empty DAt_Kod and zero
        /// ids.
        /// </summary>
        public static Dictionary<String, object> PATTERN_DOK_ATRYBUTY = new Dictionary<String, object>
        {
            { "DAt_DAtId", 0 },
            { "DAt_Kod", "" },
            { "DAt_DeAId", 0 },
            { "DAt_WartoscTxt", null },
            { "DAt_TrNId", 0 },
            { "DAt_CRKId", null },
            { "DAt_SrZId", null },
            { "DAt_VaNID", null },
            { "DAt_DoNID", null },
            { "DAt_OfdID", null },
            { "DAt_DokumentTyp", null },
            { "DAt_DokumentId", null },
            { "DAt_TypJPK", null },
        };

        /// <summary>
        /// Default columns for a contractor attribute row, returned unchanged by GetKntAtrybuty.
        /// The value types differ from the DAt_ pattern: KnA_DeAId defaults to an empty string and
        /// KnA_WartoscTxt to the integer 0, so readers must not infer a type from the column name.
        /// </summary>
        public static Dictionary<String, object> PATTERN_KNT_ATRYBUTY = new Dictionary<String, object>
        {
            { "KnA_KnAId", 0 },
            { "KnA_DeAId", "" },
            { "KnA_PodmiotTyp", 0 },
            { "KnA_PodmiotId", null },
            { "KnA_WartoscTxt", 0 },
            { "KnA_CzyKopiowac", null },
            { "KnA_CzyKod", null },
            { "KnA_CzyPrzenosic", null },
            { "KnA_CzyDrukowac", null },
            { "KnA_CzyKopiowacDoVAT", null },
        };

        /// <summary>
        /// Completes a header row by filling the caller's dictionary in place with every TrN_
        /// column it lacks and returning it, so the argument and the result are the same object.
        /// Passing null throws a NullReferenceException inside GetPattern.
        /// </summary>
        public static Dictionary<String, object> GetTraNag(Dictionary<String, object> values)
        {
            return GetPattern(values, PATTERN_TRA_NAG);
        }

        /// <summary>
        /// Completes a line row in place. Callers building several lines need a separate dictionary
        /// per line, because reusing one would carry the first line's values into the next, since
        /// those keys would already be present.
        /// </summary>
        public static Dictionary<String, object> GetTraElem(Dictionary<String, object> values)
        {
            return GetPattern(values, PATTERN_TRA_ELEM);
        }

        /// <summary>
        /// Completes a VAT summary row. Keys the caller supplies, such as a rate or amounts,
        /// replace the zero and null defaults, and every other key is copied from PATTERN_TRA_VAT.
        /// </summary>
        public static Dictionary<String, object> GetTraVat(Dictionary<String, object> values)
        {
            return GetPattern(values, PATTERN_TRA_VAT);
        }

        /// <summary>
        /// Starts from a new empty dictionary, so each call yields a separate dictionary holding
        /// every DAt_ key with its default. Replacing entries in the result leaves the pattern
        /// untouched.
        /// </summary>
        public static Dictionary<String, object> GetDokAtrybuty()
        {
            return GetPattern(new Dictionary<String, object>(), PATTERN_DOK_ATRYBUTY);
        }

        /// <summary>
        /// Works like GetDokAtrybuty for the KnA_ pattern, giving a fresh dictionary of all ten
        /// contractor attribute defaults on each call.
        /// </summary>
        public static Dictionary<String, object> GetKntAtrybuty()
        {
            return GetPattern(new Dictionary<String, object>(), PATTERN_KNT_ATRYBUTY);
        }

        /// <summary>
        /// Merges defaults into values without replacing anything. For each pattern key absent from
        /// values, the pattern's value is added, while present keys keep their value even when it
        /// is null. Keys in values that the pattern lacks also stay in the result. Example: values
        /// {"TrV_Stawka": 23} with PATTERN_TRA_VAT returns that same dictionary holding all eleven
        /// TrV_ keys, with TrV_Stawka still 23 and the other ten at their defaults.
        /// </summary>
        private static Dictionary<String, object> GetPattern(Dictionary<String, object> values, Dictionary<String, object> pattern)
        {
            // Iterates the pattern rather than values, so only pattern keys can be added; the
            // pattern itself is only read here.
            foreach (string key in pattern.Keys)
            {
                // The lookup uses the comparer of values, not that of the pattern. A caller
                // dictionary built with a case-insensitive comparer would therefore treat the Tre_
                // and TrE_ spellings as the same key.
                if (!values.ContainsKey(key))
                {
                    // Add cannot meet an existing key here because the check above confirmed the
                    // key is absent. The stored value is the pattern's own object, shared between
                    // the pattern and every result that receives it.
                    values.Add(key, pattern[key]);
                }   
            }
            // Returns the caller's own dictionary rather than a copy, so the caller sees the added
            // defaults even if it ignores the return value.
            return values;
        }
    }
}
