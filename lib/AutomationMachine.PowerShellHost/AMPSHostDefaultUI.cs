/*
 * Each write override, except the one for progress, raises a single OnWrite event carrying the
 * text. Colors are dropped, and the debug, verbose and warning streams get DEBUG:, VERBOSE: or
 * WARNING: in front. Every override here that reads input or prompts throws the HostException
 * built by NotInteractive. Handlers receive this object as the sender, so they can read the TaskId
 * and TaskName that were set on it beforehand.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;
using AutomationMachine.PowerShellHost.Utilities.Events;

namespace AutomationMachine.PowerShellHost
{
    /// <summary>
    /// The user interface of <see cref="AMPSHost"/>: each line that a script writes to the host is raised as
    /// <see cref="OnWrite"/> (sender: this user interface, which names the task it runs for). Nobody answers
    /// prompts: a script that asks for input fails.
    /// </summary>
    public class AMPSHostDefaultUI : PSHostUserInterface
    {
        public string TaskId { get; set; }

        public string TaskName { get; set; }

        public event EventHandler<PoshWriteEventArgs> OnWrite;

        /// <summary>
        /// Scripts that use $Host.UI.RawUI (window size, cursor, buffer) get null from it.
        /// </summary>
        public override PSHostRawUserInterface RawUI => null;

        public override void Write(string value)
        {
            Raise(value);
        }

        public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            Raise(value);
        }

        /// <summary>
        /// No newline is added: Write and WriteLine each give one event with the bare text, so a
        /// line built from three Write calls arrives as three events.
        /// </summary>
        public override void WriteLine(string value)
        {
            Raise(value);
        }

        public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
        {
            Raise(value);
        }

        public override void WriteErrorLine(string value)
        {
            // Error lines carry no prefix, so their text alone does not tell them apart from
            // ordinary output.
            Raise(value);
        }

        public override void WriteDebugLine(string message)
        {
            Raise("DEBUG: " + message);
        }

        public override void WriteVerboseLine(string message)
        {
            Raise("VERBOSE: " + message);
        }

        public override void WriteWarningLine(string message)
        {
            Raise("WARNING: " + message);
        }

        public override void WriteProgress(long sourceId, ProgressRecord record)
        {
        }

        public override string ReadLine()
        {
            throw NotInteractive();
        }

        public override SecureString ReadLineAsSecureString()
        {
            throw NotInteractive();
        }

        public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
        {
            throw NotInteractive();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
        {
            throw NotInteractive();
        }

        public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
            PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
        {
            throw NotInteractive();
        }

        public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
        {
            throw NotInteractive();
        }

        /// <summary>
        /// AMPSHost uses this too, for nested prompts, so an interactive request to either class
        /// fails with the same message.
        /// </summary>
        internal static HostException NotInteractive()
        {
            return new HostException("The AM host is not interactive: a script that it runs cannot ask for input.");
        }

        private void Raise(string message)
        {
            // The event runs synchronously on the thread that wrote to the host, so a slow handler
            // holds up the script; with no subscriber the text is discarded.
            OnWrite?.Invoke(this, new PoshWriteEventArgs { Message = message });
        }
    }
}
