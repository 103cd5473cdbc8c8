/*
 * Gives access to the assembly's embedded string resources by enum id, building the resource
 * manager on first use.
 */
using System;
using System.Resources;

namespace RobotConsole {
    internal class Resources {
    
        [Serializable]
        internal enum StringResources : short {
            String1 = 1228,
        }
    
        private static ResourceManager manager;
    
        internal static ResourceManager ResourceManager {
            get 
            {
                // The manager is created once, and later calls reuse it.
                if ((manager == null)) 
                {
                    manager = new ResourceManager("RobotConsole.Resources", typeof(Resources).Assembly);
                }
                return manager;
            }
        }
    
        internal static string GetString(StringResources id) {
            return ((string)(Microsoft.SPOT.ResourceUtility.GetObject(ResourceManager, id)));
        }
    }
}
