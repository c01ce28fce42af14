namespace Belvador.Framework.WorkManagement
{
    /// <summary>
    /// The older way to hand over a work doer; only obsolete overloads take it.
    /// </summary>
    public interface IWorkManager
    {
        IWorkDoer WorkDoer { get; }
    }
}
