-- Seed of the Optima stand-in: the company, products with prices and stock, contractors, payment
-- forms, a warehouse, and an order document (RO) with its invoice and waybill.
INSERT INTO firma (fir_numer, fir_wartosc) VALUES (1119, 'Hurtownia Przykładowa Sp. z o.o.'), (1101, '525-100-20-30');
INSERT INTO systemcdn (sys_id, sys_wartosc) VALUES (1005, '2023.1.1');
INSERT INTO Magazyny (Mag_MagId, Mag_Symbol, Mag_Nazwa) VALUES (1, 'MAGAZYN', 'Magazyn główny'), (2, 'SKLEP', 'Sklep');
INSERT INTO Towary (Twr_TwrId, Twr_Kod, Twr_PLU, Twr_Nazwa, Twr_JM, Twr_Stawka) VALUES
    (1, 'PROD1', '1001', 'Kubek ceramiczny', 'szt.', 23),
    (2, 'PROD2', '1002', 'Herbata czarna 100 g', 'szt.', 5),
    (3, 'PROD3', '1003', 'Zestaw prezentowy', 'kpl.', 23),
    (4, 'TRANSPORT', '9001', 'Usługa transportowa', 'usł.', 23);
INSERT INTO TwrCeny (TwC_TwrId, TwC_TwCNumer, TwC_Wartosc) VALUES (1, 1, 24.6), (2, 1, 12.5), (3, 1, 99.99), (4, 1, 15);
INSERT INTO TwrZasoby (TwZ_TwrId, TwZ_MagId, TwZ_Ilosc) VALUES (1, 1, 10), (1, 1, 2.5), (2, 1, 40), (3, 2, 3);
INSERT INTO FormyPlatnosci (FPl_FPlId, FPl_Nazwa, FPl_Termin) VALUES (1, 'gotówka', 0), (2, 'przelew', 7), (3, 'płatność on-line', 0), (4, 'pobranie', 14);
INSERT INTO Kontrahenci (Knt_KntId, Knt_Kod, Knt_PodmiotTyp, Knt_Nazwa1, Knt_Nazwa2, Knt_Nazwa3, Knt_Kraj, Knt_Wojewodztwo, Knt_Powiat, Knt_Gmina,
    Knt_Ulica, Knt_NrDomu, Knt_NrLokalu, Knt_Miasto, Knt_KodPocztowy, Knt_Poczta, Knt_Telefon1, Knt_Email, Knt_Opis, Knt_Nip, Knt_NipE,
    Knt_Finalny, Knt_NieRozliczac, Knt_TS_Zal, Knt_TS_Mod, Knt_ImportRowId, Knt_GlID) VALUES
    (1, '!NIEOKREŚLONY!', 1, '!NIEOKREŚLONY!', '', '', 'Polska', '', '', '', '', '', '', '', '', '', '', '', '', '', '', 1, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', 'X1', 'G1'),
    (2, 'FIRMA-ABC', 1, 'ABC Spółka Akcyjna', '', '', 'Polska', '', '', '', 'Polna', '5', '', 'Poznań', '60-001', 'Poznań', '', 'biuro@abc.example', '', '7770001122', '777-000-11-22', 0, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', NULL, NULL),
    (3, 'NOWAK', 1, 'Anna Nowak', '', '', 'Polska', '', '', '', 'Lipowa', '3', '1', 'Kraków', '30-001', 'Kraków', '500600700', 'anna@example.com', '', '', '', 1, 0, '2020-01-01 00:00:00', '2020-01-01 00:00:00', NULL, NULL);
INSERT INTO grupy (gru_nazwa) VALUES ('ALLEGRO');
INSERT INTO DefAtrybuty (DeA_DeAId, DeA_Kod, DeA_Typ, DeA_CzyPrzenosic, DeA_CzyDrukowac, DeA_CzyKopiowacDoVAT, DeA_CzyKod, DeA_CzyKopiowacFA) VALUES
    (1, 'PUNKT_ODBIORU', 4, 0, 0, 0, 0, 0), (2, 'DOSTAWA', 4, 0, 0, 0, 0, 0), (3, 'ZRODLO', 2, 1, 0, 0, 0, 1);
INSERT INTO DokDefinicje (DDf_DDfID, DDf_Symbol) VALUES (17, 'RO'), (18, 'FS');
INSERT INTO Operatorzy (Ope_OpeID, Ope_Kod, Ope_Nazwisko) VALUES (1, 'ADMIN', 'Administrator');
INSERT INTO StanowiskaKomp (Sta_StaID, Sta_Nazwa) VALUES (1, 'KASA1');
INSERT INTO TraNag (TrN_TrNId, TrN_DDfId, TrN_TypDokumentu, TrN_NumerNr, TrN_NumerString, TrN_NumerObcy, TrN_Anulowany, TrN_PodID, TrN_NrListuPrzewozowego, TrN_NrListuPrzewozowegoTypKuriera) VALUES
    (1, 17, 308, 1, 'RO/@numerS/2026', 'A-1000', 0, 2, '', 0),
    (2, 18, 302, 1, 'FS/@numerS/2026', '', 0, 2, '00123456789', 7);
INSERT INTO TraNagRelacje (TrR_TrNId, TrR_FaId, TrR_FaTyp) VALUES (1, 2, 302);
