/*
 * Opens the robot link, then loops forever: each pass prints any text received since the last
 * pass, then sends three test commands one second apart.
 */
using System.Threading;

namespace RobotConsole
{
    public class Program
    {
        public static void Main()
        {
            RobotConnection robot = new RobotConnection();
            robot.Open();

            while (true)
            {

                //display any messages from the robot
                string message = robot.MessageString;
                // Reading the property clears the stored text, so an empty string means nothing
                // arrived.
                if (message.Length > 0)
                {
                    Microsoft.SPOT.Debug.Print(message);
                }

                //TestMode: Orders for testing
                robot.Send("<Left>");
                Thread.Sleep(1000);

                robot.Send("<Right>");
                Thread.Sleep(1000);

                robot.Send("<Distance>");
                Thread.Sleep(1000);
            }
        }

    }
}
