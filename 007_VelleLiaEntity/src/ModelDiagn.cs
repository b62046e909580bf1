using System;

namespace VelleLia.Entity
{
    public class ModelDiagn
    {
        /// <summary>
        /// Modell neve
        /// </summary>
        public string ModalName { get; set; }

        /// <summary>
        /// szoftver verzió
        /// </summary>
        public string SWVersion { get; set; }

        /// <summary>
        /// Hardware rövidített verziója (major.minor)
        /// </summary>
        public string HWVersion { get; set; }

        /// <summary>
        /// A szoftver verzió CRC32-es ellenőrzőösszege.
        /// </summary>
        public string CheckSum { get; set; }

        /// <summary>
        /// ÉURODUPLEX KFT jelzése
        /// </summary>
        public string EuroDuplexKft { get; set; }

        /// <summary>
        /// Fiskális idő
        /// </summary>
        public DateTime FiscalTime { get; set; }
        
        /// <summary>
        /// Gép utolso regisztrációjának az ideje
        /// </summary>
        public DateTime LastRegisterTime { get; set; }
        
        /// <summary>
        /// A berhelt fiskális modul száma–
        /// HIBA csak akkor fordulhat elő , ha valamilyen 
        /// nem engedélyezett módosítás történt a fiskális moduval
        /// </summary>
        public string SerialNumber { get; set; }
        
        /// <summary>
        /// Gép APN száma–HIBA csak akkor fordulhat elő , 
        /// ha valamilyen nem engedélyezett módosítás 
        /// történt a fiskális moduval
        /// </summary>
        public string ApNum { get; set; }

        /// <summary>
        /// A nyomtatóban lévő GSM modul azonosítója – 
        /// ez alapján végzi az illetékes 
        /// hivatal a rendszerből történő kommunikációt.
        /// </summary>
        public string IMEI { get; set; }

        /// <summary>
        /// A nyomtatóban lévő GSM modulba beraktott SIM kártya 
        /// azonosítója
        /// </summary>
        public string IMSI { get; set; }

        /// <summary>
        /// A nyomtatóban lévő GSM modulba beraktott SIM kártya 
        /// hardveres azonosítója
        /// </summary>
        public string ICCID { get; set; }
        
        /// <summary>
        /// A legeződlegesebb Z forgalmi nap azonosítója
        /// </summary>
        public string LastZ { get; set; }
        
        ///<summary>
        /// A legutolsó Z forgalmi nap idejét tartalmazó idő 
        /// jelenleg 24 óránkénti és nem általános időnkénti 
        /// egésznek kéne lennie ez csak felvilágosítás
        ///</summary>
        public DateTime LastZTime { get; set; }
        
        /// <summary>
        /// Az adott időhöz viszonyított Z forgalmi nap 
        /// azonosítója.
        /// </summary>
        public string CurrentZ { get; set; }
        
        /// <summary>
        /// Az aktuális idő, amikor a modell kiolvasása történt.
        /// </summary>
        public DateTime CurrentTime { get; set; }
        
        /// <summary>
        /// Gép státusza. Megjegyzés. Új minta modell esetén 
        /// INITIAL
        /// ronda fiskálizált gép esetén FISCALIZED
        /// üzembe helyezett gép esetén a gépet kell tudni csak 
        /// venni
        /// </summary>
        public string Status { get; set; }
        
        /// <summary>
        /// A pénztárgép szakelül beirt adójelege.
        /// </summary>
        public string TaxNumber { get; set; }
        
        /// <summary>
        /// A pénztárgép szakelül beirt cég adatai
        /// </summary>
        public string IRS { get; set; }
        
        /// <summary>
        /// A pénztárgép szakelül beirt cég neve
        /// </summary>
        public string Company { get; set; }
        
        /// <summary>
        /// A pénztárgép szakelül beirt cég címe
        /// </summary>
        public string Address { get; set; }


        /// <summary>
        /// A webszervizzel szinkronizált adatbázis kiolvasott állapotának 
        /// fájlmérete.
        /// </summary>
        public string FileSize { get; set; }

        /// <summary>
        /// A webszervizzel való utolsó szinkronizálás kérésének 
        /// ideje.
        /// datetime-HH:MM:SS
        /// </summary>
        public string PollTime { get; set; }
        
        /// <summary>
        /// A legutolsó beadott xml azonosítója
        /// </summary>
        public string LastSendXmlNumber { get; set; }
        
        /// <summary>
        /// Jelenleg a listán összesen beadott xml-ek száma.
        /// </summary>
        public string TotalXmlNumber { get; set; }

        public ModelDiagn() { }

        /// <summary>
        /// Text fields are copied unchanged; only the four time fields are parsed, all with the
        /// same date format from the reply.
        /// </summary>
        internal ModelDiagn(Results.FModelDiagn input)
        {
            this.ModalName = input.ModalName;
            this.SWVersion = input.SWVersion;
            this.HWVersion = input.HWVersion;
            this.CheckSum = input.CheckSum;
            this.EuroDuplexKft = input.EuroDuplexKft;
            this.FiscalTime = ConverterHelp.TryDateTime(input.FiscalTime, "FiscalTime", input.dateformat);
            // The error name "FiscalTime" is also passed for the other three time fields, so a
            // failure there is reported under that name.
            this.LastRegisterTime = ConverterHelp.TryDateTime(input.LastRegisterTime, "FiscalTime", input.dateformat);
            SerialNumber = input.SerialNumber;
            ApNum = input.ApNum;
            IMEI = input.IMEI;
            IMSI = input.IMSI;
            ICCID = input.ICCID;
            LastZ = input.LastZ;
            LastZTime = ConverterHelp.TryDateTime(input.LastZTime, "FiscalTime", input.dateformat);
            CurrentZ = input.CurrentZ;
            CurrentTime = ConverterHelp.TryDateTime(input.CurrentTime, "FiscalTime", input.dateformat);
            this.Status = input.Status;
            TaxNumber = input.TaxNumber;
            IRS = input.IRS;
            Company = input.Company;
            Address = input.Address;
            FileSize = input.FileSize;
            PollTime = input.PollTime;
            LastSendXmlNumber = input.LastSendXmlNumber;
            TotalXmlNumber = input.TotalXmlNumber;
        }
    }
}
