using System;

namespace VelleLia.Entity
{
    /// <summary>
    /// Üzenetben megkapott visszatérési érték
    /// </summary>
    public class Response
    {
        /// <summary>
        /// Parancs kiírása
        /// </summary>
        public string Echo { get; set; }

        /// <summary>
        /// Okozati állapotjelentés
        /// </summary>
        public string Status { get; set; }

        /// <summary>
        /// Válasz
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Hibakód
        /// </summary>
        public string ErrorCode { get; set; }

        /// <summary>
        /// DATA esetén TRUE - Ha FULL a board. FALSE - Object
        ///</summary>
        ///<returns></returns>
        public bool HasValue()
        {
            // Throws a NullReferenceException when Data is null; a plain object instance counts as
            // no value, any other type counts as a value.
            var innerTypeName = this.Data.GetType().Name;
            if (innerTypeName.ToLower() == "object") return false;
            return true;
        }
    }

}
