/*
 * Defines the contract between the add-in's commands and their host. The host supplies documents,
 * the active connection string and an info popup through IAddInWrapper and IDocumentWrapper.
 * SpindleCommand carries the name, button text, tooltip and command-bar name used to present a
 * command, and Exec does the work. ScriptObjectCommand scripts the database object named by the
 * word at the cursor into a new document.
 */
namespace SpindleSSMSAddInCore
{
    public interface IAddInWrapper
    {
        IDocumentWrapper CreateDocument();
        IDocumentWrapper CurrentDocument();
        string ConnectionString { get; }
        void ShowInfo(string text);
        string AppName { get; }
    }

    public interface IDocumentWrapper
    {
        string Text { get; set; }
        string CurrentWord { get; }
    }

    public abstract class SpindleCommand
    {
        public string Name { get; protected set; }
        public string ButtonText { get; protected set; }
        public string ToolTip { get; protected set; }
        public string CommandBar { get; protected set; }

        public abstract void Exec(IAddInWrapper addIn);
    }

    public static class SpindleCommandsFactory
    {
        public static SpindleCommand[] Commands = { new ScriptObjectCommand() };
    }

    public class ScriptObjectCommand : SpindleCommand
    {
        public ScriptObjectCommand()
        {
            Name = "ScriptObject";
            ButtonText = "Script Object";
            ToolTip = "Script the object under the cursor";
            CommandBar = "SQL Editor";
        }

        public override void Exec(IAddInWrapper addIn)
        {
            // Uses the active window's connection string with no database switch, so the lookup
            // runs in that connection's default database.
            string word = addIn.CurrentDocument().CurrentWord.Trim();
            string script = DatabaseScripter.ScriptObject(addIn.ConnectionString, word);
            // An unknown name only shows a note and opens no document.
            if (script == null)
            {
                addIn.ShowInfo("'" + word + "' not found");
                return;
            }
            addIn.CreateDocument().Text = script;
        }
    }
}
