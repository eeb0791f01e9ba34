namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers
{
    /// <summary>
    /// Tests type
    /// </summary>
    public enum TestType
    {
        /// <summary>
        /// The values are serialized by name, so renaming one breaks stored reports.
        /// </summary>
        CodeConversionTest,
        DownloadUploadTest
    }
}
