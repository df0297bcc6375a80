namespace BRIRONO.Conference.Framework.ClientApp
{
    /// <summary>
    /// A camera, microphone or speaker in the device lists: the engine's id and the name shown.
    /// </summary>
    public class DeviceObj
    {
        /// <summary>
        /// The entry that leaves the choice to the system; its ID is null.
        /// </summary>
        public static readonly DeviceObj SystemDefaultItem = new DeviceObj() { ID = null, Name = "[System Default]" };

        public string ID { get; set; }
        public string Name { get; set; }
    }
}
