<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/SyncResult">
    <html>
      <body>
        <h1>Synchronization report</h1>
        <p>Action: <xsl:value-of select="Action"/></p>
        <p>Option: <xsl:value-of select="Option"/></p>
        <p>Selections: <xsl:value-of select="Selections"/></p>
        <table border="1">
          <tr><th>Table</th><th>Rows updated</th></tr>
          <xsl:for-each select="TableResults/TableResult">
            <tr><td><xsl:value-of select="TableName"/></td><td><xsl:value-of select="NumberOfRowsUpdated"/></td></tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
