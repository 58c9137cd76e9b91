/*
 * COM-visible result object that reports success, error text, error code and a value to script
 * callers through fixed dispatch IDs.
 */
using System;
using System.Runtime.InteropServices;

namespace Rensaren.Clients.Sdk.AppConnector
{
    [ComVisible(true)]
    [Guid("86B4955B-3A31-42d3-8875-60385589AF80")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("WinWeb.GenericResult")]
    public class GenericResult
    {
        /// <summary>
        /// Starts as a failure with Error "Constructed" and ErrorCode 0, so a result that is never
        /// filled in reads as failed; Parameters stays null.
        /// </summary>
        public GenericResult()
        { 
            this.Success = false;
            this.Error = "Constructed";
            this.Value = "";
            this.ErrorCode = 0;
        }

        public String Value { get; set; }
        public bool Success { get; set; }
        public String Error { get; set; }
        public String Parameters { get; set; }
        public int ErrorCode { get; set; }

        [DispId(4)]
        public string ToString2()
        {
            // Example: Success true, ErrorCode 0, Error "x", Value "y" gives "Success:
            // True.|-|ErrorCode: 0|-|Error: x|-|Value: y".
            return (Success ? "Success: True." : "Success: False.")+ "|-|ErrorCode: "+ ErrorCode + "|-|Error: "+ Error + "|-|Value: "+ Value;
        }

        [DispId(3)]
        public String GetValue()
        {
            return Value;
        }

        [DispId(2)]
        public String GetError()
        {
            return Error;
        }

        [DispId(1)]
        public bool GetSuccess()
        {
            return Success;
        }
    }
}
