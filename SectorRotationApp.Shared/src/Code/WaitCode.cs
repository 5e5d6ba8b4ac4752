/*
 * Polls variableGetter on a started task every 10 ms until it returns false or timeout polls pass,
 * so timeout counts iterations rather than milliseconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SectorRotationApp.Shared.Code
{
    public class WaitCode
    {
        public Task WaitForVariableAsync(Func<bool> variableGetter, double timeout)
        {
            return Task.Factory.StartNew(() =>
            {
                int _count = 0;
                while (_count < timeout && variableGetter())
                {
                    Thread.Sleep(10);
                    ++_count;
                }
            });
        }
    }
}
