namespace Belvador.Framework.WorkManagement.CommandBuilding
{
    public interface ICommandFactory
    {
        /// <summary>
        /// A new command for the factory's executable, holding the factory's leading arguments.
        /// </summary>
        ICommand GetNewCommandBuilder();
    }
}
