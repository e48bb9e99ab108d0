/*
 * Declares an asynchronous contract for running an update helper executable with a verb and
 * returning its output.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Obritra.Windows.Core;

public interface IUpdateHelperRunner
{
    Task<UpdateHelperOutput> RunAsync(string helperPath, string verb, CancellationToken cancellationToken);
}
