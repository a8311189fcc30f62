namespace JalteRo.Core.Sisir;

/// <summary>Horizontal alignment of a slide text.</summary>
public enum PAlign { Left, Center, Right }

/// <summary>What a <see cref="PShape"/> draws.</summary>
public enum PKind { Text, Table, Triangle, Line, Joint }

/// <summary>The cell styles of a generated workbook sheet.</summary>
public enum XlStyle { Body, Header, Header2, HeaderBrown, Idle, Label, Section, Spare, Title }
