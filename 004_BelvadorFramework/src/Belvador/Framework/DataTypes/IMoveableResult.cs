namespace Belvador.Framework.DataTypes
{
    /// <summary>
    /// A result made of files that can be moved to the matching paths of another result of the same kind.
    /// </summary>
    public interface IMoveableResult<T>
    {
        /// <summary>
        /// Moves the files to the paths of destination and returns the moved result.
        /// </summary>
        T Move(T destination);
    }
}
