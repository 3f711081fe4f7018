/*
 * Fills in default column values for several record kinds by merging a fixed pattern into a field
 * map supplied by the caller. Each public Get method hands the caller's dictionary and one static
 * pattern dictionary to GetPattern. GetPattern adds every pattern key the caller has not set and
 * returns that same dictionary, which it has changed in place. Caller entries always win,
 * including entries whose value is null, and keys that the pattern lacks pass through untouched.
 * The patterns are static fields set up once and shared by every call, so whatever they hold at
 * call time is what gets copied.
 */
using System;
using System.Collections.Generic;

namespace QuadaTra
{
	/// <summary>
	/// Has no access modifier at namespace level, so the class is internal to its assembly. All
	/// members are static and no instance state is ever used, so there is no reason to construct
	/// it.
	/// </summary>
	class InvoiceSystemSubiektPatterns
	{
		/// <summary>
		/// Each value's boxed type follows its literal. For example, 280.08 boxes as double and 304
		/// as int, so dok_WartNetto and dok_WartBrutto differ in runtime type, and any consumer
		/// that casts must handle both. Flags are stored as the strings "True"/"False" and
		/// timestamps as strings, not as bool or DateTime. The defaults agree with each other:
		/// 280.08 + 23.92 = 304 for the net, VAT and gross entries. The dok_Id value of 96
		/// reappears as ob_DokHanId and nzf_IdDokumentAuto, so changing one default can leave the
		/// others pointing elsewhere.
		/// </summary>
		public static Dictionary<string, Object> PATTERN_DOK_DOKUMENT = new Dictionary<string, object>{
			{"dok_Id",96},
			{"dok_Typ",16},
			{"dok_Podtyp",0},
			{"dok_MagId",1},
			{"dok_DoDokId",null},
			{"dok_DoDokNrPelny",""},
			{"dok_DoDokDataWyst",null},
			{"dok_MscWyst","Wrocław"},
			{"dok_DataWyst","2018-12-03 00:00:00.000"},
			{"dok_DataMag","2018-12-03 00:00:00.000"},
			{"dok_DataOtrzym",null},
			{"dok_PlatnikId",47},
			{"dok_PlatnikAdreshId",145},
			{"dok_OdbiorcaId",47},
			{"dok_OdbiorcaAdreshId",145},
			{"dok_PlatId",null},
			{"dok_PlatTermin","2018-12-03 00:00:00.000"},
			{"dok_Wystawil","Jan Kowalski"},
			{"dok_Odebral",""},
			{"dok_PersonelId",3},
			{"dok_CenyPoziom",2},
			{"dok_CenyTyp",0},
			{"dok_CenyKurs",1},
			{"dok_CenyNarzut",0},
			{"dok_RabatProc",0},
			{"dok_WartUsNetto",0},
			{"dok_WartUsBrutto",0},
			{"dok_WartTwNetto",280.08},
			{"dok_WartTwBrutto",304},
			{"dok_WartOpZwr",0},
			{"dok_WartOpWyd",0},
			{"dok_WartMag",0},
			{"dok_WartMagP",0},
			{"dok_WartMagR",0},
			{"dok_WartNetto",280.08},
			{"dok_WartVat",23.92},
			{"dok_WartBrutto",304},
			{"dok_KwWartosc",304},
			{"dok_KwGotowka",0},
			{"dok_KwKarta",0},
			{"dok_KwDoZaplaty",0},
			{"dok_KwKredyt",0},
			{"dok_KwReszta",null},
			{"dok_Waluta","PLN"},
			{"dok_WalutaKurs",1},
			{"dok_KatId",1},
			{"dok_Tytul","Zamówienie od klienta"},
			{"dok_Podtytul",""},
			{"dok_Status",6},
			{"dok_StatusKsieg",0},
			{"dok_StatusFiskal",0},
			{"dok_StatusBlok","False"},
			{"dok_JestTylkoDoOdczytu","False"},
			{"dok_JestRuchMag","False"},
			{"dok_JestZmianaDatyDokKas","True"},
			{"dok_JestHOP","False"},
			{"dok_JestVatNaEksport","False"},
			{"dok_JestVatAuto","True"},
			{"dok_Algorytm",0},
			{"dok_KartaId",3},
			{"dok_KredytId",10},
			{"dok_RodzajOperacjiVat",0},
			{"dok_KodRodzajuTransakcji",null},
			{"dok_StatusEx",0},
			{"dok_ObiektGT",-8},
			{"dok_Rozliczony","False"},
			{"dok_RejId",null},
			{"dok_TerminRealizacji",null},
			{"dok_WalutaLiczbaJednostek",1},
			{"dok_WalutaRodzajKursu",1},
			{"dok_WalutaDataKursu",null},
			{"dok_WalutaIdBanku",null},
			{"dok_CenyLiczbaJednostek",1},
			{"dok_CenyRodzajKursu",1},
			{"dok_CenyDataKursu",null},
			{"dok_CenyIdBanku",null},
			{"dok_KwPrzelew",0},
			{"dok_KwGotowkaPrzedplata",null},
			{"dok_KwPrzelewPrzedplata",null},
			{"dok_DefiniowalnyId",null},
			{"dok_TransakcjaId",0},
			{"dok_TransakcjaSymbol",null},
			{"dok_TransakcjaData",null},
			{"dok_PodsumaVatFSzk",null},
			{"dok_ZlecenieId",null},
			{"dok_NaliczajFundusze","False"},
			{"dok_PrzetworzonoZKwZD",null},
			{"dok_VatMarza",null},
			{"dok_DstNr",null},
			{"dok_DstNrRoz",null},
			{"dok_DstNrPelny",null},
			{"dok_ObslugaDokDost",null},
			{"dok_AkcyzaZwolnienieId",null},
			{"dok_ProceduraMarzy",0},
			{"dok_FakturaUproszczona","False"},
			{"dok_DataZakonczenia",null},
			{"dok_MetodaKasowa","False"},
			{"dok_TypNrIdentNabywcy",0},
			{"dok_NrIdentNabywcy",null},
			{"dok_AdresDostawyId",null},
			{"dok_AdresDostawyAdreshId",null},
			{"dok_VenderoId",0},
			{"dok_VenderoSymbol",null},
			{"dok_VenderoData",null},
			{"dok_SelloId",0},
			{"dok_SelloSymbol",null},
			{"dok_SelloData",null},
			{"dok_TransakcjaJednolitaId",null},
			{"dok_PodpisanoElektronicznie",null},
			{"dok_UwagiExt",""},
			{"dok_VenderoStatus",null},
			{"dok_ZaimportowanoDoEwidencjiAkcyzowej","False"},
			{"dok_TermPlatStatus",null},
			{"dok_TermPlatTransId",null},
			{"dok_DokumentFiskalnyDlaPodatnikaVat","False"}
		};

		/// <summary>
		/// The line defaults agree with each other: ob_WartNetto 10.08 plus ob_WartVat 2.32 gives
		/// ob_WartBrutto 12.4, which also equals ob_CenaBrutto. ob_DokHanId is 96, the same number
		/// as dok_Id in the document pattern. ob_VatId and ob_VatProc box as int, while the price
		/// entries box as double.
		/// </summary>
		public static Dictionary<string, Object> PATTERN_DOK_POZYCJA = new Dictionary<string, object>{
			{"ob_Id",318},
			{"ob_DoId",null},
			{"ob_Znak",1},
			{"ob_Status",null},
			{"ob_DokHanId",96},
			{"ob_DokMagId",null},
			{"ob_TowId",2},
			{"ob_TowRodzaj",1},
			{"ob_Opis",null},
			{"ob_DokHanLp",1},
			{"ob_DokMagLp",1},
			{"ob_Ilosc",1},
			{"ob_IloscMag",1},
			{"ob_Jm","szt."},
			{"ob_CenaMag",11.32},
			{"ob_CenaWaluta",12.4},
			{"ob_CenaNetto",10.08},
			{"ob_CenaBrutto",12.4},
			{"ob_Rabat",0},
			{"ob_WartMag",0},
			{"ob_WartNetto",10.08},
			{"ob_WartVat",2.32},
			{"ob_WartBrutto",12.4},
			{"ob_VatId",100001},
			{"ob_VatProc",23},
			{"ob_Termin",null},
			{"ob_MagId",1},
			{"ob_NumerSeryjny",null},
			{"ob_KategoriaId",-1},
			{"ob_Akcyza","False"},
			{"ob_AkcyzaKwota",null},
			{"ob_AkcyzaWartosc",null},
			{"ob_CenaNabycia",null},
			{"ob_WartNabycia",null},
			{"ob_PrzyczynaKorektyId",null},
			{"ob_CenaPobranaZCennika",0}
		};

		/// <summary>
		/// nzf_Wartosc and nzf_WartoscWaluta are 304, matching dok_WartBrutto, and
		/// nzf_IdDokumentAuto is 96, matching dok_Id. nzf_Data carries the same timestamp string as
		/// dok_DataWyst. nzf_Tytulem and nzf_NumerPelny are fixed texts, so every filled map that
		/// omits them ends up with identical text in those entries.
		/// </summary>
		public static Dictionary<string, Object> PATTERN_NZ_FINANSE = new Dictionary<string, object>
		{
			{"nzf_Id",103},
			{"nzf_Data","2018-12-03 00:00:00.000"},
			{"nzf_TerminPlatnosci",null},
			{"nzf_Typ",17},
			{"nzf_WartoscPierwotna",0},
			{"nzf_WartoscPierwotnaWaluta",0},
			{"nzf_Wartosc",304},
			{"nzf_WartoscWaluta",304},
			{"nzf_Splata",0},
			{"nzf_SplataWaluta",0},
			{"nzf_IdWaluty","PLN"},
			{"nzf_Kurs",1},
			{"nzf_RodzajKursu",1},
			{"nzf_Tytulem","Zaliczka do ZK 2/JK/MAG/2018"},
			{"nzf_TypOdsetek",null},
			{"nzf_StopaOdsetek",0},
			{"nzf_DataOstatniejSplaty",null},
			{"nzf_IdDokumentAuto",96},
			{"nzf_IdAdresu",147},
			{"nzf_IdHistoriiAdresu",145},
			{"nzf_IdObiektu",47},
			{"nzf_TypObiektu",1},
			{"nzf_Status",1},
			{"nzf_PRB",null},
			{"nzf_IdKategorii",8},
			{"nzf_IdWystawil",3},
			{"nzf_Odebral",""},
			{"nzf_Wystawil","Jan Kowalski"},
			{"nzf_Przeniesiony","False"},
			{"nzf_Nota","False"},
			{"nzf_Podtyp",null},
			{"nzf_Zrodlo",3},
			{"nzf_Program",8},
			{"nzf_IdRozrachunku",null},
			{"nzf_Powiazanie","False"},
			{"nzf_Korekta","False"},
			{"nzf_Transakcja",null},
			{"nzf_IdKasy",2},
			{"nzf_Numer",2},
			{"nzf_NumerPelny","KP 2/KAP/2018"},
			{"nzf_Import",0},
			{"nzf_Opis",null},
			{"nzf_GenerujTytulem","False"},
			{"nzf_Zaliczka","True"},
			{"nzf_DlaNieznany","False"},
			{"nzf_IdRachunku",null},
			{"nzf_IdRachunkuHist",null},
			{"nzf_NumerWyciagu",null},
			{"nzf_DataUzgodnienia",null},
			{"nzf_WyslanaHB","False"},
			{"nzf_Wydrukowana","False"},
			{"nzf_ObslugaRachunku","False"},
			{"nzf_Gotowkowa","False"},
			{"nzf_IdRachObiekt",null},
			{"nzf_IdRachObiektHist",null},
			{"nzf_TypPrzelewu","N"},
			{"nzf_ZUSPodIdentyfikator",null},
			{"nzf_ZUSPodTypIdentyfikatora",null},
			{"nzf_ZUSTypWplaty",null},
			{"nzf_ZUSDeklaracja",null},
			{"nzf_ZUSNrDeklaracji",null},
			{"nzf_PodSymbol",null},
			{"nzf_PodIdentyfikacjaZobowiazania",null},
			{"nzf_PodOkres",null},
			{"nzf_Transfer","False"},
			{"nzf_ZUSNrDecyzji",null},
			{"nzf_IdRozliczenia",null},
			{"nzf_Flaga",null},
			{"nzf_FlagaZmianaPersonelId",null},
			{"nzf_FlagaZmianaCzas",null},
			{"nzf_DataKursu",null},
			{"nzf_IdBanku",null},
			{"nzf_LiczbaJednostek",1},
			{"nzf_RodzajSplaty",null},
			{"nzf_IdRachunkuWirtualnego",null},
			{"nzf_TypKorekty",null},
			{"nzf_MetodaKasowa","False"},
			{"nzf_IdTransakcjiVat",0},
			{"nzf_IzbaCelna","False"},
			{"nzf_TermPlatStatus",null},
			{"nzf_TermPlatTransId",null}
		}; 

		/// <summary>
		/// Unlike the document patterns, the identity key kh_Id defaults to null, so a caller that
		/// omits it gets a null id back. Most text entries default to "" while optional references
		/// default to null. A caller that wants null for a text entry must add the key explicitly
		/// with a null value, because GetPattern counts a key as present even when its value is
		/// null.
		/// </summary>
		public static Dictionary<string, Object> PATTERN_KH_KONTRAHENT = new Dictionary<string, object>
		{
			{"kh_Id",null},
			{"kh_Symbol",""},
			{"kh_Rodzaj",0},
			{"kh_REGON",""},
			{"kh_IdOdbiorca",null},
			{"kh_Kontakt",""},
			{"kh_PESEL",""},
			{"kh_NrDowodu",""},
			{"kh_DataWyd",null},
			{"kh_OrganWyd",""},
			{"kh_CentrumAut","False"},
			{"kh_InstKredytowa","False"},
			{"kh_PrefKontakt",""},
			{"kh_WWW",""},
			{"kh_EMail",""},
			{"kh_IdGrupa",1},
			{"kh_IdFormaP",null},
			{"kh_Cena",null},
			{"kh_PlatOdroczone","True"},
			{"kh_OdbDet","True"},
			{"kh_IdRabat",null},
			{"kh_MaxDokKred",0},
			{"kh_MaxWartDokKred",0},
			{"kh_MaxWartKred",0},
			{"kh_MaxDniSp",0},
			{"kh_NrAnalitykaD",""},
			{"kh_NrAnalitykaO",""},
			{"kh_Uwagi",""},
			{"kh_ZgodaDO","False"},
			{"kh_IdOsobaDO",null},
			{"kh_ZgodaMark","False"},
			{"kh_ZgodaEMail","False"},
			{"kh_CzyKomunikat","False"},
			{"kh_Komunikat",""},
			{"kh_KomunikatZawsze","False"},
			{"kh_KomunikatOd","2018-12-03 00:00:00.000"},
			{"kh_Grafika",null},
			{"kh_Pole1",""},
			{"kh_Pole2",""},
			{"kh_Pole3",""},
			{"kh_Pole4",""},
			{"kh_Pole5",""},
			{"kh_Pole6",""},
			{"kh_Pole7",""},
			{"kh_Pole8",""},
			{"kh_Jednorazowy","False"},
			{"kh_Pracownik",""},
			{"kh_Zablokowany","False"},
			{"kh_AdresKoresp","False"},
			{"kh_UpowaznienieVAT","False"},
			{"kh_DataVAT",null},
			{"kh_OsobaVAT",null},
			{"kh_ProcKarta",0},
			{"kh_ProcKredyt",0},
			{"kh_ProcGotowka",0},
			{"kh_ProcPozostalo",0},
			{"kh_IdKategoriaKH",null},
			{"kh_IdEwVATSp",null},
			{"kh_EwVATSpMcOdliczenia",0},
			{"kh_IdEwVATSpKateg",null},
			{"kh_IdEwVATZak",null},
			{"kh_EwVATZakRodzaj",2},
			{"kh_EwVATZakSposobOdliczenia",0},
			{"kh_EwVATZakMcOdliczenia",0},
			{"kh_IdEwVATZakKateg",null},
			{"kh_IdRachKategPrzychod",null},
			{"kh_IdRachKategRozchod",null},
			{"kh_TransakcjaVATSp",0},
			{"kh_TransakcjaVATZak",0},
			{"kh_PodVATZarejestrowanyWUE",0},
			{"kh_DataWaznosciVAT",null},
			{"kh_OpisOperacji",""},
			{"kh_PlatPrzelew","False"},
			{"kh_GaduGadu",""},
			{"kh_Skype",""},
			{"kh_Powitanie",""},
			{"kh_AdresDostawy","False"},
			{"kh_IdRodzajKontaktu",null},
			{"kh_IdPozyskany",null},
			{"kh_IdBranza",null},
			{"kh_IdRegion",null},
			{"kh_LiczbaPrac",null},
			{"kh_IdOpiekun",null},
			{"kh_Imie",""},
			{"kh_Nazwisko",""},
			{"kh_CRM",""},
			{"kh_Potencjalny","False"},
			{"kh_IdDodal",1},
			{"kh_IdZmienil",1},
			{"kh_DataDodania",null},
			{"kh_DataZmiany",null},
			{"kh_ProcPrzelew",0},
			{"kh_DataOkolicznosciowa",null},
			{"kh_Osoba","True"},
			{"kh_IdRachunkuWirtualnego",null},
			{"kh_KRS",null},
			{"kh_Domena",""},
			{"kh_Akcyza",1},
			{"kh_EFakturyZgoda","False"},
			{"kh_EFakturyData",null},
			{"kh_MetodaKasowa","False"},
			{"kh_Lokalizacja",null},
			{"kh_StatusAkcyza",0},
			{"kh_CzynnyPodatnikVAT","False"},
			{"kh_KorygowanieKUP",null},
			{"kh_KorygowanieVATSp",null},
			{"kh_KorygowanieVATZak",null},
			{"kh_WzwIdFS",0},
			{"kh_WzwIdWZ",0},
			{"kh_WzwIdWZVAT",0},
			{"kh_WzwIdZK",0},
			{"kh_WzwIdZKZAL",0},
			{"kh_ZgodaNewsletterVendero","False"},
			{"kh_KlientSklepuInternetowego","False"},
			{"kh_WzwIdZD",0},
			{"kh_WzwIdCrmTransakcja",0},
			{"kh_StawkaVATPrzychod",0},
			{"kh_StawkaVATWydatek",0},
			{"kh_MalyPojazd",0},
			{"kh_StosujRabatWMultistore","False"},
			{"kh_CelZakupu",0},
			{"kh_StosujIndywidualnyCennikWSklepieInternetowym","False"}
		};

		/// <summary>
		/// Mirrors PATTERN_ADR_HISTORIA entry for entry after the prefix, except for the link keys:
		/// this pattern has adr_IdObiektu and adr_TypAdresu, while the history pattern has
		/// adrh_IdAdresu. Edits to the shared address columns need repeating there to keep the two
		/// aligned. adr_DataZmiany defaults to an empty string, not null.
		/// </summary>
		public static Dictionary<string, Object> PATTERN_ADR_EWID = new Dictionary<string, object>
		{
			{"adr_Id",null},
			{"adr_IdObiektu",null},
			{"adr_TypAdresu",null},
			{"adr_Nazwa",""},
			{"adr_NazwaPelna",""},
			{"adr_Telefon",""},
			{"adr_Faks",""},
			{"adr_Ulica",""},
			{"adr_NrDomu",""},
			{"adr_NrLokalu",""},
			{"adr_Kod",""},
			{"adr_Miejscowosc",""},
			{"adr_IdWojewodztwo",null},
			{"adr_IdPanstwo",null},
			{"adr_NIP",""},
			{"adr_Poczta",""},
			{"adr_Gmina",""},
			{"adr_Powiat",""},
			{"adr_Skrytka",""},
			{"adr_Symbol",""},
			{"adr_IdGminy",null},
			{"adr_IdWersja",1},
			{"adr_IdZmienil",null},
			{"adr_DataZmiany",""}
		}; 
		
		/// <summary>
		/// The only id given a non-null default here is adrh_IdWersja at 1; the other id entries
		/// stay null unless the caller supplies them.
		/// </summary>
		public static Dictionary<string, Object> PATTERN_ADR_HISTORIA = new Dictionary<string, object> 
		{
			{"adrh_Id",null},
			{"adrh_IdAdresu",null},
			{"adrh_Nazwa",""},
			{"adrh_NazwaPelna",""},
			{"adrh_Telefon",""},
			{"adrh_Faks",""},
			{"adrh_Ulica",""},
			{"adrh_NrDomu",""},
			{"adrh_NrLokalu",""},
			{"adrh_Kod",""},
			{"adrh_Miejscowosc",""},
			{"adrh_IdWojewodztwo",null},
			{"adrh_IdPanstwo",null},
			{"adrh_NIP",""},
			{"adrh_Poczta",""},
			{"adrh_Gmina",""},
			{"adrh_Powiat",""},
			{"adrh_Skrytka",""},
			{"adrh_Symbol",""},
			{"adrh_IdGminy",null},
			{"adrh_IdWersja",1},
			{"adrh_IdZmienil",null},
			{"adrh_DataZmiany",""}
		};

		/// <summary>
		/// am_Podstawowy is the string "True", not a bool, following the same convention as the
		/// other patterns.
		/// </summary>
		public static Dictionary<String, Object> PATTERN_ADR_EMAIL = new Dictionary<string, object> {
			{"am_Id",null},
			{"am_IdAdres",null},
			{"am_Email",""},
			{"am_Rodzaj",1},
			{"am_Podstawowy","True"}  
		};
		
		/// <summary>
		/// tel_Faks and tel_Podstawowy are flag strings, while tel_Rodzaj boxes as int 3.
		/// </summary>
		public static Dictionary<String, Object> PATTERN_TEL_EWID = new Dictionary<string, object>
		{
			{"tel_Id",null},
			{"tel_IdAdresu",null},
			{"tel_Faks","False"},
			{"tel_Rodzaj",3},
			{"tel_Nazwa",""},
			{"tel_Numer",""},
			{"tel_Podstawowy","True"}
		};

		/// <summary>
		/// Like every public Get method below it, this forwards to GetPattern with a single
		/// pattern. The reference it returns is the argument itself, now changed, not a new
		/// dictionary.
		/// </summary>
		public static Dictionary<string, Object> GetKhKontrahent(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_KH_KONTRAHENT);
		}
		
		public static Dictionary<string, Object> GetAdrEwid(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_ADR_EWID);
		}

		public static Dictionary<string, Object> GetAdrHistoria(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_ADR_HISTORIA);
		}

		public static Dictionary<string, Object> GetAdrEmail(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_ADR_EMAIL);
		}

		public static Dictionary<string, Object> GetTelEwid(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_TEL_EWID);
		}
		
		/// <summary>
		/// This fills document header maps; it has no link to the line or finance patterns, so the
		/// caller must keep ids such as 96 consistent across the three itself.
		/// </summary>
		public static Dictionary<string, Object> GetDokDokument(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_DOK_DOKUMENT);
		}

		public static Dictionary<string, Object> GetDokPozycja(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_DOK_POZYCJA);
		}

		public static Dictionary<string, Object> GetNzFinanse(Dictionary<string, Object> values)
		{
			return GetPattern(values, InvoiceSystemSubiektPatterns.PATTERN_NZ_FINANSE);
		}

		/// <summary>
		/// Works by mutation. For example, values {"kh_Id":5, "kh_Symbol":null} filled from
		/// PATTERN_KH_KONTRAHENT keeps kh_Id at 5 and kh_Symbol at null, gains kh_Rodzaj = 0,
		/// kh_IdGrupa = 1 and every other missing key, and is returned as the same object. A null
		/// values argument throws NullReferenceException at the first ContainsKey call, unless the
		/// pattern is empty.
		/// </summary>
		private static Dictionary<string, Object> GetPattern(Dictionary<string, Object> values, Dictionary<string, Object> pattern)
		{
			// Only the caller's dictionary is changed during this loop; the pattern being
			// enumerated is only read.
			foreach (String key in pattern.Keys)
			{
				// The lookup uses the comparer of the caller's dictionary. A case-insensitive map
				// would therefore treat "KH_ID" as already covering kh_Id, and nothing would be
				// added for it.
				if (! values.ContainsKey(key))
				{
					// The ContainsKey check above means Add never sees a key that is already
					// present, so it cannot throw for a duplicate. The pattern's object reference
					// is stored as is; strings and boxed numbers cannot be changed through it.
					values.Add(key, pattern[key]);
				}
			}

			// Returning the argument lets calls be chained, but the caller's original map already
			// holds every added default.
			return values;
		}
	}
}
