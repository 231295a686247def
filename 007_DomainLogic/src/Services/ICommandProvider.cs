using DomainData.Project;
using DomainLogic.Commands;
using DomainLogic.Managers;
using DomainLogic.Managers.Rendering;
using DomainLogic.Primitives;
using DomainLogic.Shapes;
using DomainLogic.StateManager;
using DomainLogic.Strategies;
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
