namespace RetailPOS.Client.Wpf.ViewModels.FuelStation
{
    // Entry for the screen-shape ComboBox: Key identifies the shape, Name is what is shown.
    public sealed record ShapeChoice(string Key, string Name)
    {
        /// <summary>
        /// Without this, the record's generated ToString would show both Key and Name in the
        /// drop-down.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
