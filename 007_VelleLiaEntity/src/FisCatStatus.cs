using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;

namespace VelleLia.Entity
{
    /// <summary>
    /// FisCat status
    /// </summary>
    public class FisCatStatus
    {

        #region 0 (LSB)
        /// <summary>
        /// Hibától mentes adat esetén 1 - en
        /// </summary>
        public bool HasDataError { get; set; }
        /// <summary>
        /// Rossz parancs parancs esetén 1- en
        /// </summary>
        public bool IsWrongCommand { get; set; }
        /// <summary>
        /// Szükséges az óra korrekció
        /// </summary>
        public bool IsNeededClockCorrection { get; set; }
        /// <summary>
        /// Display disszonnektálva
        /// </summary>
        public bool IsDisplayDisconnected { get; set; }
        /// <summary>
        /// Nyomtató mechanikában hiba esetén 1-en
        /// </summary>
        public bool HasFailureInPrintMechanism { get; set; }
        /// <summary>
        /// Általános hiba esetén 1- en
        /// </summary>
        public bool IsGeneralError { get; set; }
        /// <summary>
        /// 24 órán túli eladás esetén
        /// </summary>
        public bool HasSaleOver24Hour { get; set; }
        #endregion

        #region 1

        /// <summary>
        /// Végösszeg esetén
        /// </summary>
        public bool IsSumOverFlow { get; set; }
        /// <summary>
        /// Parancs végrehajtása hibát eredményezett
        /// </summary>
        public bool IsCommandExecuteFailed { get; set; }
        /// <summary>
        /// Benzin üzemmód
        /// </summary>
        public bool IsPetrolMode { get; set; }
        /// <summary>
        /// Akkumulátor lemerülve
        /// </summary>
        public bool IsLowBattery { get; set; }
        /// <summary>
        /// Gyógyszertári üzemmód
        /// </summary>
        public bool IsPharmacyMode { get; set; }
        /// <summary>
        /// Nyomtatafedő nyitva
        /// </summary>
        public bool IsPrinterCover { get; set; }
        /// <summary>
        /// Vendéglátós üzemmód
        /// </summary>
        public bool IsRestaurantMode { get; set; }
        #endregion 

        #region 2
        /// <summary>
        /// Nincs papír
        /// </summary>
        public bool HasNoPaper { get; set; }
        /// <summary>
        /// Nyugta sztornó van nyitva
        /// </summary>
        public bool IsFiscalReceiptCanceled { get; set; }
        /// <summary>
        /// Elfogyott az elektronikus adatnapló
        /// </summary>
        public bool IsElectricJournalEnd { get; set; }
        /// <summary>
        /// A nyugta nincs lezárva
        /// </summary>
        public bool IsFiscalReceiptOpened { get; set; }
        /// <summary>
        /// Fogyóban az elektronikus adatnapló
        /// </summary>
        public bool ISElectricJournalNearEnd { get; set; }
        /// <summary>
        /// Nem fiskális bizonylat nincs lezárva
        /// </summary>
        public bool IsNonFiscalReceiptOpened { get; set; }
        /// <summary>
        /// A nap nincs lezárva
        /// </summary>
        public bool IsDayOpened { get; set; }
        #endregion

        #region 3
        /// <summary>
        /// AEE kinyitva
        /// </summary>
        public bool IsAEEChargeOut { get; set; }
        /// <summary>
        /// Custom LCD disszonnektálva
        /// </summary>
        public bool IsCustomLcdDisconnected { get; set; }
        /// <summary>
        /// Szerverblokkolva
        /// </summary>
        public bool IsServerBlock { get; set; }
        /// <summary>
        /// Sztornó gomb felakasztva
        /// </summary>
        public bool IsEcrUncover { get; set; }
        /// <summary>
        /// Programozói kapcsoló - OFF
        /// </summary>
        public bool IsEcrOff { get; set; }
        /// <summary>
        /// Ecr not working
        /// </summary>
        public bool IsEcrNotWorking { get; set; }
        /// <summary>
        /// AEEUncover
        /// </summary>
        public bool IsAeeUncover { get; set; }
        #endregion



        #region 4
        /// <summary>
        /// Fiskális memória adat és fiskális memóriamodul hiba
        /// </summary>
        public bool IsFMError { get; set; }
        /// <summary>
        /// Váltó üzemmód
        /// </summary>
        public bool IsExcahngeMode { get; set; }
        /// <summary>
        /// Nincs fiskális memória modul
        /// </summary>
        public bool IsFMNoModule { get; set; }
        /// <summary>
        /// Fiskális memória közel tele
        /// </summary>
        public bool IsFMNearFull { get; set; }
        /// <summary>
        /// Full FiscalMemory
        /// </summary>
        public bool IsFMFull { get; set; }
        /// <summary>
        /// Euró üzemmód
        /// </summary>
        public bool IsEuroMode { get; set; }
        /// <summary>
        /// Felkészülés euró üzemmódra
        /// </summary>
        public bool IsPrepareMode { get; set; }
        #endregion

        #region 5
        /// <summary>
        /// Felfüggesztett eladó
        /// </summary>
        public bool IsUserSuspend { get; set; }
        /// <summary>
        /// Regisztrált eladó
        /// </summary>
        public bool IsUserRegister { get; set; }
        /// <summary>
        /// Huf euro beállítás
        /// </summary>
        public bool IsHufEuroSetted { get; set; }
        /// <summary>
        /// Fiscal modell
        /// </summary>
        public bool IsFiscalModel { get; set; }
        /// <summary>
        /// Önkiszolgáló mód
        /// </summary>
        public bool IsSelfServiceMode { get; set; }
        /// <summary>
        /// Nem regisztrált fiskális memória modul
        /// </summary>
        public bool IsFMNOProgrammed { get; set; }
        /// <summary>
        /// Automata váltás euróra
        /// </summary>
        public bool IsAutoEuroSetted { get; set; }
        #endregion

        #region Extra data
        /// <summary>
        /// Stornó nyugta nyitott-e
        /// </summary>
        public bool ExtraDataIsVoidRefundOpen { get; set; }

        /// <summary>
        /// Használható-e kedvezmény (discount)
        /// </summary>
        public bool ExtraDataCanUseDiscount { get; set; }

        /// <summary>
        /// Használható-e páros forgalmazási tranzakció
        /// </summary>
        public bool ExtraDataCanUsePFT { get; set; }
        #endregion

        /// <summary>
        /// Parameterless constructor leaves every flag false, which is the starting state before
        /// the first status reply is applied.
        /// </summary>
        public FisCatStatus() { }
        /// <summary>
        /// Copy constructor; the void/refund extra flag is cleared when no fiscal receipt is open,
        /// because a void/refund cannot be open without an open receipt.
        /// </summary>
        public FisCatStatus(FisCatStatus data)
        {
            LoadData(data);

            // The extra-data flags are not copied by LoadData, so they are copied here.
            ExtraDataIsVoidRefundOpen = data.ExtraDataIsVoidRefundOpen;
            ExtraDataCanUseDiscount = data.ExtraDataCanUseDiscount;
            ExtraDataCanUsePFT = data.ExtraDataCanUsePFT;
            if (!IsFiscalReceiptOpened) { ExtraDataIsVoidRefundOpen = false; }
        }

        /// <summary>
        /// string to BitArray
        /// </summary>
        /// <param name="hexData"></param>
        /// <returns></returns>
        private BitArray ConvertHexToBitArray(string hexData)
        {
            // A null input is rejected; an empty string passes and yields an empty BitArray, whose
            // indexing then throws in the caller.
            if (hexData == null)
            {
                throw new Exception("Empty string.");
            }

            //one hex represent by 4 bits
            //so multiply the size with 4.
            var result = new BitArray(4 * hexData.Length);
            // Iterate the hex digits 
            for (var i = 0; i < hexData.Length; i++)
            {
                //byte parse
                var currentByte = byte.Parse(hexData[i].ToString(), System.Globalization.NumberStyles.HexNumber);
                // Iterate all four bits in a hex digit
                for (var j = 0; j < 4; j++)
                {
                    //Bit set for the byte
                    result.Set(i * 4 + j, (currentByte & (1 << (3 - j))) != 0);
                }
            }
            // Bits are stored most significant first within each hex digit, so for "A5" the array
            // is 1,0,1,0,0,1,0,1 and index 0 holds the top bit of the first digit.
            return result;
        }

        /// <summary>
        /// Frissíti a Fiscatstatus adatait.
        /// </summary>
        /// <param name="status">FisCat Status String</param>
        /// <returns>Visszatérési érték: TRUE - változás volt a az adatokban. False - Nem volt változás a FisCatStatus adataiban</returns>
        public bool RefreshDataWithResponseStatus(string status)
        {
            // Expects exactly six hex groups separated by dashes, one per status byte; any other
            // count ends in the exception below.
            var statusValues = status.Split('-');

            if (statusValues.Length == 6)
            {
                // A fresh object is filled first so the current values are only replaced after all
                // six groups have parsed.
                FisCatStatus newObj = new FisCatStatus();
                for (var i = 0; i < statusValues.Length; i++)
                {
                    // Each group should be two hex digits, giving 8 bits; a shorter group makes
                    // the high indexes below throw, and a non-hex character makes byte.Parse
                    // throw.
                    var statusValue = ConvertHexToBitArray(statusValues[i]);
                    switch (i)
                    {
                        // Index 7 is the lowest bit of the byte and index 1 the second highest;
                        // index 0, the top bit, is never read in any group.
                        case 0:
                            newObj.HasDataError = statusValue[7];//HSL0
                            newObj.IsWrongCommand = statusValue[6];//ÁPR0
                            newObj.IsNeededClockCorrection = statusValue[5];//ÓSL0
                            newObj.IsDisplayDisconnected = statusValue[4];//DIS0
                            newObj.HasFailureInPrintMechanism = statusValue[3];//NMH0
                            newObj.IsGeneralError = statusValue[2];//ÁK_0
                            newObj.HasSaleOver24Hour = statusValue[1];//NAP0

                            break;


                        case 1:
                            newObj.IsSumOverFlow = statusValue[7];//ÖX1
                            newObj.IsCommandExecuteFailed = statusValue[6];//PVX1
                            newObj.IsPetrolMode = statusValue[5];//BÜ1
                            newObj.IsLowBattery = statusValue[4];//AK1
                            newObj.IsPharmacyMode = statusValue[3];//TM1
                            newObj.IsPrinterCover = statusValue[2];//NFN1
                            newObj.IsRestaurantMode = statusValue[1];//VE1
                            break;



                        case 2:
                            newObj.HasNoPaper = statusValue[7];//NP2
                            newObj.IsFiscalReceiptCanceled = statusValue[6];//MBN2
                            newObj.IsElectricJournalEnd = statusValue[5];//ENV2
                            newObj.IsFiscalReceiptOpened = statusValue[4];//NN2
                            newObj.ISElectricJournalNearEnd = statusValue[3];//ENF2
                            newObj.IsNonFiscalReceiptOpened = statusValue[2];//NBN2
                            newObj.IsDayOpened = statusValue[1];//NAN0
                            break;
                        case 3:
                            newObj.IsAEEChargeOut = statusValue[7];//AEE3
                            newObj.IsCustomLcdDisconnected = statusValue[6];//CLD3
                            newObj.IsServerBlock = statusValue[5];//SZ3
                            newObj.IsEcrUncover = statusValue[4];//ECR3
                            newObj.IsEcrOff = statusValue[3];//EOF3
                            newObj.IsEcrNotWorking = statusValue[2];//EN3
                            newObj.IsAeeUncover = statusValue[1];//AEE3
                            break;



                        case 4:
                            newObj.IsFMError = statusValue[7];//FMH4
                            newObj.IsExcahngeMode = statusValue[6];//VÜ4
                            newObj.IsFMNoModule = statusValue[5];//NFM4
                            newObj.IsFMNearFull = statusValue[4];//FMF4
                            newObj.IsFMFull = statusValue[3];//FM4
                            newObj.IsEuroMode = statusValue[2];//EÜ4
                            newObj.IsPrepareMode = statusValue[1];//E4
                            break;



                        case 5:
                            newObj.IsUserSuspend = statusValue[7];// F5 Felfüggesztett eladó
                            newObj.IsUserRegister = statusValue[6];// R5 Regisztrált eladó
                            newObj.IsHufEuroSetted = statusValue[5];//H/E5
                            newObj.IsFiscalModel = statusValue[4];//F5
                            newObj.IsSelfServiceMode = statusValue[3];// SZÁ5 Önkiszolgáló
                            newObj.IsFMNOProgrammed = statusValue[2];//FMNP5
                            newObj.IsAutoEuroSetted = statusValue[1];// AE5
                            break;



                    }
                }

                // The extra-data flags are not part of the reply, so they are taken from this
                // instance and only the six status bytes decide whether anything changed.
                newObj.ExtraDataIsVoidRefundOpen = ExtraDataIsVoidRefundOpen;
                newObj.ExtraDataCanUseDiscount = ExtraDataCanUseDiscount;
                newObj.ExtraDataCanUsePFT = ExtraDataCanUsePFT;
                var diff = Diffs(newObj);
                if (!TypeDescriptor.GetProperties(diff).Cast<PropertyDescriptor>().Any(p => (bool)p.GetValue(diff)))
                {
                    return false;
                }

                // Only the six status bytes are copied; the extra-data flags keep their earlier
                // values.
                LoadData(newObj);
                return true;
            }

            // Reached for any reply that does not split into exactly six parts, including an empty
            // string.
            throw new Exception("FisCat status is not in the correct form.");

        }


        /// <summary>
        /// FiscatStatus adatotk betöltése
        /// </summary>
        /// <param name="data"></param>
        private void LoadData(FisCatStatus data)
        {
            #region 0 (LSB)
            HasDataError = data.HasDataError;//HSL0Hibás (0-ás) adat esetén FFh-n van
            IsWrongCommand = data.IsWrongCommand;// ÁPR0 Nem megfelelő parancs esetén 7Fh-n van
            IsNeededClockCorrection = data.IsNeededClockCorrection;//ÓSL0 Óra korrekció szükséges

            IsDisplayDisconnected = data.IsDisplayDisconnected;//DIS0 Display disszonnektálva

            HasFailureInPrintMechanism = data.HasFailureInPrintMechanism;//NMH0 Papír mechanika hiba
            IsGeneralError = data.IsGeneralError;//ÁK_0 Áramkimaradás	Ha nem volt végrehajtva az AC kör és visszakapcsolták az áramot.
            HasSaleOver24Hour = data.HasSaleOver24Hour;//NAP0 Nyugtanyomtatás 24 órán túl
            #endregion

            #region 1
            IsSumOverFlow = data.IsSumOverFlow;//ÖX1 Végösszegképzéskor túlcsordulás
            IsCommandExecuteFailed = data.IsCommandExecuteFailed;// PVX1 Parancs végrehajtás eredménytelen	7Fh-n van
            IsPetrolMode = data.IsPetrolMode;//BÜ1 Benzin üzemmód	Benziergép esetén
            IsLowBattery = data.IsLowBattery;// AK1 Akkumulátor lemerülés	Ha NC akkumulátor csak 9V alatt
            IsPharmacyMode = data.IsPharmacyMode;// TM1 Gyógyszertári üzemmód
            IsPrinterCover = data.IsPrinterCover;// NFN1 Nyomtatófedél nyitva
            IsRestaurantMode = data.IsRestaurantMode;//VE1 Vendéglátós üzemmód	Vendéglátásban alkalmazott kiegészítő üzemmód
            #endregion

            #region 2

            HasNoPaper = data.HasNoPaper;// NP2 Papír vége
            IsFiscalReceiptCanceled = data.IsFiscalReceiptCanceled;// MBN2 Nyugta megszakítva

            IsElectricJournalEnd = data.IsElectricJournalEnd;// 1 ENV2 Elektr. adatnapló vége
            IsFiscalReceiptOpened = data.IsFiscalReceiptOpened;// NN2 Nyugta nyitva	Ha nincs nyitva nyugta 0-on van
            ISElectricJournalNearEnd = data.ISElectricJournalNearEnd;//ENF2 Elektr. adatnapló fogy

            IsNonFiscalReceiptOpened = data.IsNonFiscalReceiptOpened;// NBN2 Nem fiskális nyugta nyitva
            IsDayOpened = data.IsDayOpened;// NAN0 Nap nyitva	Ha le van zárva a nap [Z]
            #endregion

            #region 3
            IsAEEChargeOut = data.IsAEEChargeOut;//AEE3 AEE töltés  kihúzva
            IsCustomLcdDisconnected = data.IsCustomLcdDisconnected;//CLD3 Custom LCD disszonnektálva
            IsServerBlock = data.IsServerBlock;//SZ3 Szerverblokkolva
            IsEcrUncover = data.IsEcrUncover;//ECR3 Sztornógomb lecsatlakoztatva (az ECR [Visszalépés],[ESC] funkciója átvette a sztornókapcsoló helyét
            IsEcrOff = data.IsEcrOff;//EOF3 Programozói kapcsoló OFF helyzetben (az ECR[Visszalépés], [ESC] funkciója átvette a sztornókapcsoló helyét)
            IsEcrNotWorking = data.IsEcrNotWorking;// EN3 Ecr not working
            IsAeeUncover = data.IsAeeUncover;//AEE3 AEE lekapcsolás
            #endregion


            #region 4
            IsFMError = data.IsFMError;//FMH4 Fiskális memória adat és fiskális memóriamodul hiba
            IsExcahngeMode = data.IsExcahngeMode;//VÜ4 Váltóüzemmód
            IsFMNoModule = data.IsFMNoModule;// NFM4 Nincs fiskális memória modul
            IsFMNearFull = data.IsFMNearFull;// FMF4 Fiskális memória közel tele
            IsFMFull = data.IsFMFull;// FM4 Fiskális memória tele
            IsEuroMode = data.IsEuroMode;//EÜ4 Éurózási üzemmód//Jelzi, hogy a nyomtatóban aktuális beállított éurólási üzemmód forintban (EÜ=0) vagy euróban(EÜ=1) van-e jelölve.
            IsPrepareMode = data.IsPrepareMode;//E4
            #endregion


            #region 5
            IsUserSuspend = data.IsUserSuspend;// F5 Felfüggesztett eladó
            IsUserRegister = data.IsUserRegister;// R5 Regisztrált eladó
            IsHufEuroSetted = data.IsHufEuroSetted;// H/E5 Huf euro beállítás	Kivezetésen a kimenet H/E5 lábon HIGH szintre kapcsol!
            IsFiscalModel = data.IsFiscalModel;// F5 Fiskális modell
            IsSelfServiceMode = data.IsSelfServiceMode;// SZÁ5 Önkiszolgáló üzemmód
            IsFMNOProgrammed = data.IsFMNOProgrammed;// FMNP5 Nem regisztrált fiskális memória modul
            IsAutoEuroSetted = data.IsAutoEuroSetted;// AE5 Automata váltás euróra

            #endregion
        }


        /// <summary>
        /// Különbség vizsgálat
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public FisCatStatus Diffs(FisCatStatus input)
        {
            // Builds a status whose flags are true exactly where this and input differ, so it acts
            // as a bitwise XOR of the two.
            const bool DiffExists = true;
            FisCatStatus outputDifference = new FisCatStatus();
            var fisCatStatusPropertyDescriptorData = TypeDescriptor.GetProperties(this);
            var fisCatStatusOutputPropertyDescriptor = TypeDescriptor.GetProperties(outputDifference);
            // Walks every public property, including the extra-data flags; the cast to bool below
            // relies on every property being bool.
            foreach (PropertyDescriptor item in TypeDescriptor.GetProperties(input))
            {

                var name = item.Name;
                var inputValue = item.GetValue(input);
                // Find with ignoreCase false matches by exact name, which works because all three
                // objects are the same type.
                var thisValue = fisCatStatusPropertyDescriptorData.Find(name, false).GetValue(this);
                PropertyDescriptor outputPropertyDescriptor = fisCatStatusOutputPropertyDescriptor.Find(name, false);
                
                bool isDifferent = (bool)thisValue != (bool)inputValue ? DiffExists : !DiffExists;

                outputPropertyDescriptor.SetValue(outputDifference, isDifferent);

            }
            return outputDifference;
        }
        
    }

}
