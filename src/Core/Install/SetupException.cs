using System;

namespace SuiteSetup.Core.Install
{
    /// <summary>Errore del motore con il codice di uscita e il messaggio tradotto per l'utente.</summary>
    public sealed class SetupException : Exception
    {
        public SetupException(SetupExitCode code, string userMessage, Exception? inner = null)
            : base(userMessage, inner)
        {
            Code = code;
            UserMessage = userMessage;
        }

        public SetupExitCode Code { get; }
        public string UserMessage { get; }
    }
}
