-- The tables and columns that Recipient1099Populator's statements name, in SQLite's dialect.
CREATE TABLE tblState (ID INTEGER PRIMARY KEY AUTOINCREMENT, State TEXT, IdentificationNumber TEXT);
CREATE TABLE tblRecipient (ID INTEGER PRIMARY KEY AUTOINCREMENT, WIWithholdingTaxNumber INTEGER);
CREATE TABLE tblRecipientMiscellaneousState (ID INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNumber INTEGER, Income NUMERIC, TaxWithheld NUMERIC, tblRecipientID INTEGER, tblStateID INTEGER, NHVersion INTEGER);
CREATE TABLE tblRecipientNonemployeeState (ID INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNumber INTEGER, Income NUMERIC, TaxWithheld NUMERIC, tblRecipientID INTEGER, tblStateID INTEGER, NHVersion INTEGER);
CREATE TABLE tblRecipientDividendState (ID INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNumber INTEGER, TaxWithheld NUMERIC, tblRecipientID INTEGER, tblStateID INTEGER, NHVersion INTEGER);
CREATE TABLE tblRecipientGovernmentState (ID INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNumber INTEGER, TaxWithheld NUMERIC, tblRecipientID INTEGER, tblStateID INTEGER, NHVersion INTEGER);
CREATE TABLE tblRecipientInterestState (ID INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNumber INTEGER, TaxWithheld NUMERIC, tblRecipientID INTEGER, tblStateID INTEGER, NHVersion INTEGER);
CREATE TABLE tblRecipientRetirementState (ID INTEGER PRIMARY KEY AUTOINCREMENT, SequenceNumber INTEGER, TaxWithheld NUMERIC, tblRecipientID INTEGER, tblStateID INTEGER, NHVersion INTEGER);
