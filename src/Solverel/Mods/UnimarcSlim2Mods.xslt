<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a UNIMARC record in MARC XML (MARC21 slim) into one MODS v3 element. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:marc="http://www.loc.gov/MARC21/slim" xmlns="http://www.loc.gov/mods/v3" exclude-result-prefixes="marc">

  <xsl:template match="/marc:record">
    <mods>
      <xsl:for-each select="marc:datafield[@tag='200']">
        <titleInfo>
          <xsl:for-each select="marc:subfield[@code='a']"><title><xsl:value-of select="."/></title></xsl:for-each>
          <xsl:for-each select="marc:subfield[@code='e']"><subTitle><xsl:value-of select="."/></subTitle></xsl:for-each>
        </titleInfo>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='700' or @tag='701']">
        <name type="personal">
          <xsl:for-each select="marc:subfield[@code='a' or @code='b']"><namePart><xsl:value-of select="."/></namePart></xsl:for-each>
        </name>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='210']">
        <originInfo>
          <xsl:for-each select="marc:subfield[@code='a']"><place><placeTerm><xsl:value-of select="."/></placeTerm></place></xsl:for-each>
          <xsl:for-each select="marc:subfield[@code='c']"><publisher><xsl:value-of select="."/></publisher></xsl:for-each>
          <xsl:for-each select="marc:subfield[@code='d']"><dateIssued><xsl:value-of select="."/></dateIssued></xsl:for-each>
        </originInfo>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='215']/marc:subfield[@code='a']">
        <physicalDescription><extent><xsl:value-of select="."/></extent></physicalDescription>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='101']/marc:subfield[@code='a']">
        <language><languageTerm><xsl:value-of select="."/></languageTerm></language>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='010']/marc:subfield[@code='a']">
        <identifier type="isbn"><xsl:value-of select="."/></identifier>
      </xsl:for-each>
      <xsl:for-each select="marc:datafield[@tag='606']/marc:subfield[@code='a']">
        <subject><topic><xsl:value-of select="."/></topic></subject>
      </xsl:for-each>
      <xsl:for-each select="marc:controlfield[@tag='001']">
        <recordInfo><recordIdentifier><xsl:value-of select="."/></recordIdentifier></recordInfo>
      </xsl:for-each>
    </mods>
  </xsl:template>
</xsl:stylesheet>
