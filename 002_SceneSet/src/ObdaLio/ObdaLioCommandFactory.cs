/*
 * Template entry of the command table: holds an index, display name, ordered parameter list and
 * reply parser factory. MakeObdaLioCommand builds a new command from these for CommandFromIndex to
 * fill in.
 */
using System;

namespace ObdaLio
{
    public class ObdaLioCommandFactory
    {
        ObdaLioCommand.Param[] commandParameters;

        ReplyFactory replyFactory;

        public ObdaLioCommand.ObdaLioCommandIndex obdaLioCommandIndex;
        public string name;

        public ObdaLioCommandFactory(ObdaLioCommand.ObdaLioCommandIndex Index, string Name, ReplyFactory ReplyFactory, params ObdaLioCommand.Param[] parameters)
        {
            replyFactory = ReplyFactory;
            commandParameters = parameters;

            obdaLioCommandIndex = Index;
            name = Name;
        }
        public ObdaLioCommand MakeObdaLioCommand()
        {
            // The parameter array is passed by reference, so every command made here shares it
            // with this factory and with GetCommandParameters callers.
            return new ObdaLioCommand(obdaLioCommandIndex, name, replyFactory, commandParameters);
        }

        public override string ToString()
        {
            return name;
        }
        public ObdaLioCommand.Param[] GetCommandParameters()
        {
            return commandParameters;
        }
    }
}
