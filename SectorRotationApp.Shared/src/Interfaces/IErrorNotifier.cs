using System;
using SectorRotationApp.Shared.Models;

namespace SectorRotationApp.Interfaces
{
    public interface IErrorNotifier
    {
        event EventHandler<ErrorEventArgs> ErrorOccurred;
    }
}
