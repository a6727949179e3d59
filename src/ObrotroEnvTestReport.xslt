<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the site test report XML that EnvTestHtmlReportHelper writes into the HTML page
     PreliminarySiteTestResult.html: a table with a row for each test and its details. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>

  <xsl:template match="/TestResultData">
    <html>
      <head>
        <title><xsl:value-of select="@mainTitle"/></title>
      </head>
      <body>
        <h1><xsl:value-of select="@mainTitle"/></h1>
        <p><xsl:value-of select="@createdBy"/><br/><xsl:value-of select="@reportTime"/></p>
        <table border="1" cellpadding="4">
          <tr>
            <th><xsl:value-of select="@testNameHdr"/></th>
            <th><xsl:value-of select="@dateTimeHdr"/></th>
            <th><xsl:value-of select="@serviceHdr"/></th>
            <th><xsl:value-of select="@controllersHdr"/></th>
            <th><xsl:value-of select="@testResultHdr"/></th>
          </tr>
          <xsl:apply-templates select="Test"/>
        </table>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="Test">
    <tr>
      <td>
        <b><xsl:value-of select="@shortName"/></b><br/>
        <xsl:value-of select="@description"/>
        <xsl:if test="@testRunOnSite = 'true'">
          <br/><i><xsl:value-of select="/TestResultData/@runOnSiteHdr"/></i>
        </xsl:if>
      </td>
      <td><xsl:value-of select="@dateTime"/></td>
      <td><xsl:value-of select="@service"/></td>
      <td><xsl:value-of select="@controllers"/></td>
      <td><xsl:value-of select="@result"/></td>
    </tr>
    <xsl:for-each select="Detail">
      <tr>
        <td colspan="5">
          <xsl:value-of select="@severity"/>
          <xsl:if test="@target != ''"> (<xsl:value-of select="@target"/>)</xsl:if>:
          <xsl:value-of select="@explanation"/>
          <xsl:if test="@action != ''"><br/><xsl:value-of select="@action"/></xsl:if>
          <xsl:if test="@serviceSource != ''"><br/><xsl:value-of select="@serviceSource"/></xsl:if>
        </td>
      </tr>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
