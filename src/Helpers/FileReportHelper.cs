using System.IO;
using System.Xml.Serialization;
using System.Xml.Xsl;
using JaldeMex.Automation.SoMachineBasic.AutomaticTests.ReportGeneration;

namespace JaldeMex.Automation.SoMachineBasic.AutomaticTests.Helpers
{
    /// <summary>
    /// Class which contains all methods to manage reports for the automatic tests.
    /// </summary>
    public static class FileReportHelper
    {
        /// <summary>
        /// Temporary xml file name
        /// </summary>
        public const string TempFileName = "~temp.xml";
        public const string HtmlResultFileName = "Result.html";
        public const string HtmlLastResultFileName = "LastResult.html";

        /// <summary>
        /// Write the result in an xml temporary file, then transform this file in html in a given location.
        /// </summary>
        /// <param name="globalResult">The global result object which contains results to write.</param>
        /// <param name="xslCompiledTransform">The xls compiled transform object which contains html contents.</param>
        /// <param name="outputDirectory">The location to write the file into.</param>
        /// <param name="outputBaseDir">The location to write the last result file into.</param>
        public static void WriteInXsltFile(GlobalTestResult globalResult, XslCompiledTransform xslCompiledTransform, string outputDirectory, string outputBaseDir)
        {
            // Write in an XML file
            string path = Path.Combine(outputDirectory, TempFileName);
            string resultFilePath = Path.Combine(outputDirectory, HtmlResultFileName);
            string lastResultFilePath = Path.Combine(outputBaseDir, HtmlLastResultFileName);
            XmlSerializer serializer = new XmlSerializer(typeof(GlobalTestResult));

            // The writer is disposed before the transform so the file is flushed and closed when
            // read back.
            using (StreamWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, globalResult);
            }

            // Transform in HTML
            xslCompiledTransform.Transform(path, resultFilePath);
            // LastResult.html lives in the base folder and is overwritten on every call, holding
            // only the most recent run.
            xslCompiledTransform.Transform(path, lastResultFilePath);

            // Delete the temporary file
            if (File.Exists(path))
            {
                // Deletion runs only if both transforms succeed; a failure leaves the temp file in
                // the output folder.
                File.Delete(path);
            }
        }
    }
}
