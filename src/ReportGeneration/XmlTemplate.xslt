<?xml version="1.0" encoding="utf-8"?>
<!-- The HTML report: turns the XmlSerializer output of GlobalTestResult into one page. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/GlobalTestResult">
    <html>
      <head>
        <title>Automatic tests report</title>
        <style>
          body { font-family: sans-serif; }
          th, td { text-align: left; padding: 1px 8px; }
          section { margin-left: 1em; padding-left: .5em; border-left: 2px solid #ccc; }
          .Success, .Info { color: #1a7f37; }
          .Failed, .Error { color: #cf222e; }
          .Warning { color: #9a6700; }
        </style>
      </head>
      <body id="{@ReportSectionId}">
        <h1>Automatic tests: <xsl:apply-templates select="Success"/></h1>
        <table>
          <tr><th>Parameters file</th><td><xsl:value-of select="GlobalName"/></td></tr>
          <tr><th>Date</th><td><xsl:value-of select="GlobalDate"/></td></tr>
          <tr><th>Culture</th><td><xsl:value-of select="GlobalCulture"/></td></tr>
          <tr><th>Version</th><td><xsl:value-of select="VersionNumber"/></td></tr>
        </table>
        <xsl:apply-templates select="ActionResults/ActionResult"/>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="Success">
    <xsl:choose>
      <xsl:when test=". = 'true'"><span class="Success">Success</span></xsl:when>
      <xsl:otherwise><span class="Failed">Failed</span></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <xsl:template match="ActionResult">
    <h2 id="{@ReportSectionId}">Action <xsl:value-of select="GlobalNameOfTheAction"/>: <xsl:apply-templates select="Success"/></h2>
    <table>
      <tr><th>Name</th><td><xsl:value-of select="Name"/></td></tr>
      <tr><th>Type</th><td><xsl:value-of select="GlobalTypeOfTheAction"/></td></tr>
      <tr><th>Controller</th><td><xsl:value-of select="GlobalCpuRef"/></td></tr>
      <tr><th>Connection</th><td><xsl:value-of select="GlobalConnexion"/></td></tr>
      <tr><th>Management level</th><td><xsl:value-of select="GlobalManagementLevel"/></td></tr>
      <tr><th>Firmware</th><td><xsl:value-of select="FwVersion"/></td></tr>
      <tr><th>Download/upload test</th><td><xsl:value-of select="GlobalDownloadUploadTest"/></td></tr>
      <tr><th>Code conversion test</th><td><xsl:value-of select="GlobalCodeConversionTest"/></td></tr>
      <tr><th>Include metadatas</th><td><xsl:value-of select="GlobalIncludeMetadatas"/></td></tr>
      <tr><th>Clean references</th><td><xsl:value-of select="GlobalCleanReferences"/></td></tr>
      <tr><th>Failed projects</th><td><xsl:value-of select="RatioTotalErrorRes"/></td></tr>
    </table>
    <xsl:apply-templates select="BasesResults/TestBaseResult"/>
  </xsl:template>

  <xsl:template match="TestBaseResult">
    <section id="{@ReportSectionId}">
      <h3>
        <xsl:value-of select="BaseEndName"/>
        <xsl:if test="not(BaseEndName)"><xsl:value-of select="BaseName"/></xsl:if>
        (valid projects <xsl:value-of select="TotalValidProjects"/> / <xsl:value-of select="TotalProjects"/><xsl:if test="KoFlag = 'true'">, KO flag</xsl:if>):
        <xsl:apply-templates select="Success"/>
      </h3>
      <xsl:apply-templates select="GlobalLogs"/>
      <xsl:apply-templates select="ProjectsResult/ProjectResult"/>
      <xsl:apply-templates select="ChildrenTestBaseResult/TestBaseResult"/>
    </section>
  </xsl:template>

  <xsl:template match="ProjectResult">
    <section id="{@ReportSectionId}">
      <h4>Project <xsl:value-of select="ProjectEndName"/>: <xsl:apply-templates select="Success"/></h4>
      <xsl:apply-templates select="GlobalLogs"/>
      <xsl:apply-templates select="TestCases/TestCaseItem"/>
    </section>
  </xsl:template>

  <xsl:template match="TestCaseItem">
    <section id="{@ReportSectionId}">
      <h5><xsl:value-of select="Name"/> (<xsl:value-of select="CpuReference"/>, <xsl:value-of select="NbOfErrors"/> errors): <xsl:apply-templates select="Success"/></h5>
      <xsl:apply-templates select="Logs"/>
    </section>
  </xsl:template>

  <xsl:template match="Logs|GlobalLogs">
    <xsl:if test="LogItem">
      <ul>
        <xsl:for-each select="LogItem">
          <li class="{Level}"><xsl:value-of select="Level"/>: <xsl:value-of select="Message"/></li>
        </xsl:for-each>
      </ul>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
