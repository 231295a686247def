using DomainData.Project;
using System;
using System.Collections.Generic;
using DomainLogic.DesignCommands;

namespace DomainLogic.Services
{
    /// <summary>
    /// Interface for projects to provide their command registrations.
    /// </summary>
    public interface ICommandProvider
    {
        /// <summary>
        /// Returns a dictionary of command names to command type.
        /// </summary>
        /// <returns>Dictionary of command names to command types</returns>
        Dictionary<string, Type> RegisterCommands();
    }
}
