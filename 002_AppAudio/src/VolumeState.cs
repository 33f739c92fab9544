namespace App.Audio {
    /// <summary>
    /// A master volume reading, 0 to 1, or the message of the failure that replaced it.
    /// </summary>
    internal sealed class VolumeState {
        public double Value;
        public string ErrorMessage;

        public bool IsSuccess() {
            return ErrorMessage == null;
        }
    }
}
