namespace PatchErrorCode
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Resources;

    public class ErrorHandler
    {
        private static readonly String PATTERN = "HRESULT[:]\\s(.*)$";
        private static readonly String MODULE_DLL = "PatchErrorCode.dll";
        private static readonly String UPDATE_CODE_RESOURCE_NAMESPACE = "PatchErrorCode.WindowsUpdateCodes";
        private static readonly String UPDATE_DESC_RESOURCE_NAMESPACE = "PatchErrorCode.WindowsUpdateDescriptions";
        private static readonly String PATH_TO_DLL = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\bin");
        /// <summary>
        /// Both resource managers read the same assembly under "..\bin" beside the base directory.
        /// If it cannot be loaded, the first use of ErrorHandler throws
        /// TypeInitializationException, which the catch blocks below do not cover.
        /// </summary>
        private static readonly ResourceManager rmCodes = new ResourceManager(
                                                                UPDATE_CODE_RESOURCE_NAMESPACE, 
                                                                Assembly.LoadFrom(Path.Combine(PATH_TO_DLL , MODULE_DLL))
                                                                );
        private static readonly ResourceManager rmDescs = new ResourceManager(
                                                                UPDATE_DESC_RESOURCE_NAMESPACE, 
                                                                Assembly.LoadFrom(Path.Combine(PATH_TO_DLL , MODULE_DLL))
                                                                );

        /* 
         * Main entry point to the library that calls 2 sub-methods
         * to extract the COM Exception code and then do a error
         * code look up to give the error code descriptions
         *
         * @params {String} the error message as a string
         * @return {String} the error code description
         */
        public static String ErrorLookup(Exception e)
        {
            // A null exception throws here, outside the guarded lookup.
            return ErrorLookup(e.Message);
        }

        public static String ErrorLookup(String s)
        {       
            String retVal = String.Empty;
            try
            {
                String comPart = ExtractCOMException(s);
                // Descriptions are tried first. The bare code table is the fallback when no
                // description key matches. Trim drops spaces or a carriage return captured by the
                // pattern.
                retVal = rmDescs.GetString(comPart.Trim());
                if (String.IsNullOrEmpty(retVal))
                    retVal = rmCodes.GetString(comPart.Trim());
            }
            catch
            {
                retVal = String.Empty;
            }

            return retVal;
        }

        /* 
         * Method to parse the exception message to extract 
         * the error code into a readable format.
         *
         * @params {String} the error message as a string
         * @return {String} the error code string
         */
        public static String ExtractCOMException(String s)
        { 
            String retVal = String.Empty;
            try
            {
                // For "... HRESULT: 0x1234", group 1 is "0x1234". With no match, group 1 is empty
                // rather than an error.
                Match m = Regex.Match(s, PATTERN);
                retVal = m.Groups[1].ToString();
            }
            catch
            {
                retVal = String.Empty;
            }
            return retVal;
        }
    }
}
