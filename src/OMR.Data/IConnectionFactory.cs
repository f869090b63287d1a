/*
 * The repositories call Open for a new connection in every method and dispose it afterwards.
 */
using System.Data;

namespace OMR.Data
{
    public interface IConnectionFactory
    {
        string DatabaseFile { get; }
        IDbConnection Open();
    }
}
