namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// The result of work that yields no value.
    /// </summary>
    public class UnitOfWork
    {
    }
}
