namespace LormeLix
{
    /// <summary>All local options needed before drawing the flat-print packet.</summary>
    public class FormPacketOptions
    {
        /// <summary>
        /// An empty string means no output folder has been chosen.
        /// </summary>
        public string Folder = "";
        public string PaymentMethod = "Paper";
        public bool TriFold = true;
        /// <summary>
        /// These are print offsets for the return and recipient addresses.
        /// </summary>
        public decimal ReturnX = 1.04667m, ReturnY = 0.42333m;
        public decimal RecipientX = 1.04667m, RecipientY = 2.21667m;
    }
}
