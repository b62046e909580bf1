using System;
using System.Collections.Generic;
using System.Linq;
using VelleLia;
using VelleLia.Entity;
using VelleLia.Exceptions;

namespace VelleLia
{
    /// <summary>
    /// NORRELIXFisCat Call DLL Helper Methods for internal use
    /// </summary>
    class Helper
    {

        /// <summary>
        /// Check the value in parameter is greater or less then the min and max values in paramenters, if no for an exception.
        /// </summary>
        /// <param name="min">Minimum value for check</param>
        /// <param name="max">Maximum value for check</param>
        /// <param name="value">The parameter value for check</param>
        /// <param name="paramname">The parameter name for exception</param>
        internal static void MinMaxCheck(decimal min, decimal max, decimal value, string paramname)
        {
            // Both bounds are inclusive, so a value equal to min or max passes. The upper bound is
            // tested first.
            if (value > max)
            {
                throw new FisCatValueException(string.Format("The {0} can't be more then {1}", paramname, max));
            }
            if (value < min)
            {
                throw new FisCatValueException(string.Format("The {0} can't be less then {1}", paramname, min));
            }
        }
        /// <summary>
        /// Check the value in parameter is greater or less then the min and max values in paramenters, if no for an exception.
        /// </summary>
        /// <param name="min">Minimum value for check</param>
        /// <param name="max">Maximum value for check</param>
        /// <param name="value">The parameter value for check</param>
        /// <param name="paramname">The parameter name for exception</param>
        internal static void MinMaxCheck(DateTime min, DateTime max, DateTime value, string paramname)
        {
            // Inclusive bounds, as in the decimal overload.
            if (value > max)
            {
                throw new FisCatValueException(string.Format("The {0} can't be more then {1}", paramname, max));
            }
            if (value < min)
            {
                throw new FisCatValueException(string.Format("The {0} can't be less then {1}", paramname, min));
            }
        }
        /// <summary>
        /// Check the value in parameter is greater then the min value in paramenter, if no for an exception.
        /// </summary>
        /// <param name="min">Minimum value for check</param>
        /// <param name="value">The parameter value for check</param>
        /// <param name="paramname">The parameter name for exception</param>
        internal static void MinCheck(decimal min, decimal value, string paramname)
        {
            if (value < min)
            {
                throw new FisCatValueException(string.Format("The {0} can't be less then {1}", paramname, min));
            }
        }
        /// <summary>
        /// Check the value in parameter is less then the max value in paramenter, if no for an exception.
        /// </summary>
        /// <param name="max">Maximum value for check</param>
        /// <param name="value">The parameter value for check</param>
        /// <param name="paramname">The parameter name for exception</param>
        internal static void MaxCheck(decimal max, decimal value, string paramname)
        {
            if (value > max)
            {
                throw new FisCatValueException(string.Format("The {0} can't be more then {1}", paramname, max));
            }
        }
        /// <summary>
        /// Check how many decimalplaces are in the value and if the value is not in allowed decimalplaces range for an exception.
        /// </summary>
        /// <param name="value">The parameter value for decimal place check</param>
        /// <param name="decimalplaces">Allowed decimal places</param>
        /// <param name="paramname">The parameter name for exception</param>
        internal static void DecimalPlacesCheck(decimal value, int decimalplaces, string paramname)
        {
            // Math.Round lowers the scale to the allowed number of places. Decimal equality
            // ignores scale, so a value whose extra digits are only zeros is replaced by the
            // shorter form.
            var roundvalue = Math.Round(value, decimalplaces);

            if (value == roundvalue)
            {
                value = roundvalue;
            }

            // Example with 2 places: 1.500m becomes 1.50 (scale 2) and passes. 1.505m rounds to
            // 1.50, is not equal, keeps scale 3 and throws.
            int currentvaluedecimalplaces = value.GetDecimalPlaces();

            if (decimalplaces < currentvaluedecimalplaces)
            {
                throw new FisCatValueException(string.Format("The {0} can't user more then {1} decimal places. Current decimalplaces: {2}  , Value:{3}",paramname, decimalplaces, currentvaluedecimalplaces, value));
            }
        }
        /// <summary>
        /// Check the value in paramenter is maximum in characters for an exception.
        /// </summary>
        /// <param name="value">The text for character count check</param>
        /// <param name="characternumber">The maximum number of characters</param>
        /// <param name="paramname">The parameter name for exception</param>
        internal static void StringLength(string value, int characternumber, string paramname)
        {
            // The limit itself is allowed. A null value is not handled here and throws
            // NullReferenceException.
            if (value.Length > characternumber)
            {
                throw new FisCatValueException(string.Format("The {0} can't user more then {1} characters.", paramname, characternumber));
            }
        }
        /// <summary>
        /// Check the Operator parameter values or fill in the parameter values if the parameter is empty
        /// </summary>
        /// <param name="user">The Operator parameter with the user data</param>
        /// <returns></returns>
        internal static Operator OperatorDataCheck(Operator user=null)
        {
            // A missing operator becomes clerk 0 with password 0, which lies inside both ranges
            // below.
            if (user == null)
            {
                user = new Operator()
                {
                    PassWord = 0,
                    ClerkID = 0
                };
            }

            int minclerkID = 0;
            int maxclerkID = 30;
            // The literal 000000 is just 0. Valid passwords run from 0 to 999999 inclusive.
            int minpassword = 000000;
            int maxpassword = 999999;

            // Returns the same instance that was passed in, or the default one created above.
            MinMaxCheck(minclerkID, maxclerkID, user.ClerkID, "UserId");
            MinMaxCheck(minpassword, maxpassword, user.PassWord, "Password");

            return user;
        }
        /// <summary>
        /// Check the datetime is in required range for an exception.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="paramname"></param>
        public static void DateTimeCheck(DateTime input, string paramname)
        {
            DateTime min = new DateTime(2000, 1, 1);
            // The maximum is midnight at the start of the last day, so any later time on that day
            // is rejected.
            DateTime max = new DateTime(2099, 12, 31);
            MinMaxCheck(min, max, input, paramname);
        }
        /// <summary>
        /// Check the enum is min or max range for an exception.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        public static void EnumCheck<T>(int input) where T : Enum
        {
            // Cast<int> requires an int-based enum. Only the lowest and highest defined values are
            // checked, so a value in a gap between members passes. An enum with no members makes
            // Min throw.
            int min = Enum.GetValues(typeof(T)).Cast<int>().Min();
            int max = Enum.GetValues(typeof(T)).Cast<int>().Max();
            MinMaxCheck(min, max, input,typeof(T).ToString());
        }
        /// <summary>
        /// Return a empty object if the object in parameter is null.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static List<T> ListCheck<T>(List<T> input)
        {
            if (input==null)
            {
                return new List<T>();
            }
            return input;
        }
        /// <summary>
        /// Return a empty object if the object in parameter is null.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="input"></param>
        /// <returns></returns>
        internal static T NullCheck<T>(T input) where T : new()
        {
            if (input == null)
            {
                return new T();
            }
            return input;
        }
        /// <summary>
        /// Throw exception if the bool in the parameter are not match exception.
        /// </summary>
        /// <param name="paramvalue">The parameter value for check</param>
        /// <param name="checkedvalue">The exception value of the parameter</param>
        /// <param name="paramname">The parameter name</param>
        internal static void BoolCheck(bool paramvalue, bool checkedvalue, string paramname)
        {
            // Throws whenever the value differs from the expected state, in either direction.
            if (paramvalue != checkedvalue)
            {
                throw new FisCatValueException(string.Format("The {0} is not in the correct state : {1}. Current value: {2}", paramname, checkedvalue, paramvalue));
            }
        }
        /// <summary>
        /// Throw exception if the parameter is null.
        /// </summary>
        /// <param name="param">The parameter for check</param>
        /// <param name="paramname">The parameter name</param>
        internal static void HasValue(object param,string paramname)
        {
            if (param == null)
            {
                throw new FisCatValueException("The "+paramname+" can't be null.");
            }
        }
        /// <summary>
        /// Throw exception if a csutomer string parameter is not empty and 11 character long.
        /// </summary>
        /// <param name="customer">A customer parameter for check</param>
        internal static void CustomerCheck(Customer customer)
        {
            // A null or empty tax number counts as length 0. Only lengths 0 and 11 are accepted.
            // In both cases name, post code, city and address must be non-empty, while street type
            // and house number are not checked. A null customer throws NullReferenceException.
            int taxrefnolenght = StringLength(customer.taxRefNum);
            StringLength(customer.name);
            StringLength(customer.postCode);
            StringLength(customer.city);
            StringLength(customer.address);
            switch (taxrefnolenght)
            {
                case 0:
                case 11:
                    if (string.IsNullOrEmpty(customer.name))
                    {
                        throw new FisCatValueException("The namelength cant be null or empty.");
                    }
                    if (string.IsNullOrEmpty(customer.postCode))
                    {
                        throw new FisCatValueException("The postCodelength cant be null or empty.");
                    }
                    if (string.IsNullOrEmpty(customer.city))
                    {
                        throw new FisCatValueException("The citylength cant be null or empty.");
                    }
                    if (string.IsNullOrEmpty(customer.address))
                    {
                        throw new FisCatValueException("The addresslength cant be null or empty.");
                    }
                    break;
                default:
                    throw new FisCatValueException(string.Format("The taxRefNum is not null,emty or 11 character long. Length: {0}", taxrefnolenght));
            }



        }
        /// <summary>
        /// Treats null the same as empty, so the length is 0.
        /// </summary>
        private static int StringLength(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return 0;
            }
            return s.Length;
        }


    }
}
