// Lexical analyzer for Reason.

using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace Reason
{

public class ReasonScan
{

//  Token enumeration...

public const int XMaxText   = 256;

/// <summary>
/// Token codes start at 256, above the codes of the punctuation characters Lex returns as
/// themselves ('!', '#', '(', ')', ',').
/// </summary>
public const int XIMPLIES   = 256;
public const int XASSERT    = 257;
public const int XRETRACT   = 258;
public const int XCONCLUDE  = 259;
public const int XFORGET    = 260;

public const int XNUMBER    = 261;
public const int XSTRING    = 262;
public const int XETC       = 263;

public const int XIDENTIFIER    = 264;

public const int XASSIGN    = 265;

public const int XTRUE      = 266;
public const int XFALSE     = 267;

////////////////////////////////////////////////////////////////////////////////

void FileError(string message, params object[] args)
{
    Console.Write("reason: ");
    Console.WriteLine(message, args);
}

int Input()
{
    if (_instream == null)
    {
        return -1;
    }
    // Counts newlines as they are consumed, so Error reports the line of the last character read.
    var ch = _instream.Read();
    if (ch == '\n')
    {
        _lineno++; 
    }
    return ch;
}

int Peek()
{
    return _instream.Peek();
}

/// <summary>
/// Closes the current input and opens the next queued file. Returns true when scanning should stop,
/// either because the queue is empty or because the next file failed to open.
/// </summary>
bool Wrap()
{
    Close();

    if (_filenames.Count == 0)
    {
        return true;
    }

    _filename = _filenames[0];
    _filenames.RemoveAt(0);
    try
    {
        _instream = new StreamReader(_filename);
    }
    catch
    {
        // left null: reported below
    }

    if (_instream == null)
    {
        FileError("error opening input file: {0}", _filename);
        return true;
    }

    _lineno = 1;

    return false;
}

////////////////////////////////////////////////

int SkipSpace()
{
    int ch;

    while ((ch = Input()) != -1 && char.IsWhiteSpace((char)ch))
    {
    }

    return ch;
}

int ScanString()
{
    _builder.Clear();

    int ch;

    // Reads up to the closing quote with no escape handling, and the quotes are not kept in _text.
    // A newline or end of input inside the string is an error and returns -1.
    while ((ch = Input()) != '"')
    {
        if (ch == -1 || ch == '\n')
        {
            Error("Missing closing quote in string literal");
            return (-1);
        }
        _builder.Append((char)ch);
    }
    _text = _builder.ToString();

    return XSTRING;
}

int ScanIdentifier(int ch)
{   
    _builder.Clear();
    _builder.Append((char)ch);

    ch = Peek();
    // An identifier runs until ! # ( ) , whitespace or end of input, so (a,b) splits into a and b,
    // while characters such as '=' or '.' can be part of a name.
    while (ch != '!' &&
            ch != '#' &&
            ch != '(' &&
            ch != ')' &&
            ch != ',' &&
            !char.IsWhiteSpace((char)ch) &&
            ch != -1)
    {
        _builder.Append((char)Input());
        ch = Peek();
    }
    _text = _builder.ToString();

    // Keywords are case-sensitive, so "Assert" stays an identifier.
    if (_text == "assert")
    {
        return XASSERT;
    }

    if (_text == "assign")
    {
        return XASSIGN;
    }

    if (_text == "retract")
    {
        return XRETRACT;
    }

    if (_text == "conclude")
    {
        return XCONCLUDE;
    }

    if (_text == "forget")
    {
        return XFORGET;
    }

    if (_text == "true")
    {
        return XTRUE;
    }

    if (_text == "false")
    {
        return XFALSE;
    }

    return XIDENTIFIER;
}

void ScanEOL()
{
    for (int ch = Input(); ch != -1 && ch != '\n'; ch = Input())
    {       
    }
}

void ScanComment()
{
    Input();
    int last = 0;
    int ch;
    while ((ch = Input()) != -1)
    {
        if (last == '*' && ch == '/')
        {
            break;
        }
        last = ch;
    }
}

int ScanNumber(int ch)
{
    _builder.Clear();
    _builder.Append((char)ch);
 
    // Reads digits, an optional fraction and then an optional exponent, as in -12.5e+3.
    for (ch = Peek(); char.IsDigit((char)ch); ch = Peek())
    {
        _builder.Append((char)Input());
    }
 
    if (ch == '.')
    {
        _builder.Append((char)Input());
        
        for (ch = Peek(); char.IsDigit((char)ch); ch = Peek())
        {
            _builder.Append((char)Input());
        }
    }

    _text = _builder.ToString();

    // A '-' with no digits after it becomes the identifier -, so "-x" scans as - and then x.
    if (_text.Length == 1 && _text[0] == '-')
    {   
        return XIDENTIFIER;
    }

    if (ch == 'E' || ch == 'e')
    {
        _builder.Append((char)Input());
        ch = Peek();
        
        if (ch == '-' || ch == '+')
        {
            _builder.Append((char)Input());
            ch = Peek();
        }
        
        // An exponent marker with no digits after it (and after any sign) is an error; the
        // offending character is added to _text for the message but is left unread.
        if (!char.IsDigit((char)ch))
        {
            _builder.Append((char)ch);
            _text = _builder.ToString();
            Error("unrecognized token");
            return -1;
        }
        
        for (ch = Peek(); char.IsDigit((char)ch); ch = Peek())
        {
            _builder.Append((char)Input());
        }
    }

    _text = _builder.ToString();
    
    return XNUMBER;
}

public ReasonScan(string filename)
{   
    _filename = filename;

    Close();

    try
    {
        _instream = new System.IO.StreamReader(_filename);
    }
    catch
    {
        FileError("error opening input file: {0}", _filename);
    }

    _lineno = 1;
    _text = "";
}

public ReasonScan(List<string> filenames)
{   
    _filenames = filenames;

    if (_filenames.Count != 0)
    {
        _filename = _filenames[0]; _filenames.RemoveAt(0);

        Close();

        try
        {
            _instream = new StreamReader(_filename);
        }
        catch
        {
            FileError("error opening input file: {0}", _filename);
        }
    }

    _lineno = 1;
    _text = "";
}

public ReasonScan(TextReader instream)
{   
    _instream = instream;
    _filename = "istream";
    _lineno = 1;
    _text = "";
}

public int Lineno { get { return _lineno; } }

public int Lex()
{
    while (true)
    {
        int ch = SkipSpace();

        if (ch != -1)
        {   
            // Comments are skipped and scanning restarts, so comments can appear between any two
            // tokens.
            if (ch == '/' && Peek() == '/')
            {
                ScanEOL();
                continue;
            }
            
            if (ch == '/' && Peek() == '*')
            {
                ScanComment();
                continue;
            }
            
            if (ch == '"')
            {
                return ScanString();
            }
            
            if (ch == '=' && Peek() == '>')
            {
                Input();
            
                _text = "=>"; return XIMPLIES;
            }
            
            // '..' without a third dot is an error, and the third character is consumed either
            // way; a single '.' falls through to ScanIdentifier.
            if (ch == '.' && Peek() == '.')
            {
                Input();
                if (Input() == '.')
                {
                    _text = "..."; return XETC;
                }
                _text = "..";
                Error("Unrecognized token");
                return -1;
            }
            
            if (ch == '-' || char.IsDigit((char)ch))
            {
                return ScanNumber(ch);
            }
            
            // A lone '!' is the negation token, while '!=' starts an identifier such as !=.
            if (ch == '!')
            {
                if (Peek() != '=')
                {
                    _builder.Clear();
                    _builder.Append((char)ch);
                    _text = _builder.ToString();
                    return ch;
                }
                return ScanIdentifier(ch);
            }
                        
            if (ch == '#' || ch == '(' || ch == ')' || ch == ',')
            {
                _builder.Clear();
                _builder.Append((char)ch);
                _text = _builder.ToString();
                return ch;
            }
            
            return ScanIdentifier(ch);
        }

        // At end of input, Wrap opens the next queued file and the loop continues there; Lex
        // returns -1 only when Wrap reports there is nothing left.
        if (Wrap())
        {
            break;
        }
    }

    return -1;
}

public string Text() { return _text; }

public void Error(string message, params object[] args)
{
    // Prefixes the message with the current file name and line count, so the reported line is the
    // one reached by the scanner.
    Console.Write("reason {0} (line {1}): ", _filename, _lineno);
    Console.WriteLine(message, args);
}

public void Close()
{
    if (_instream != null)
    {
        _instream.Dispose();
        _instream.Close();
        _instream = null;
    }
}

TextReader _instream;

List<string> _filenames = new List<string>();

int _lineno;

string _filename;

StringBuilder _builder = new StringBuilder();

string _text;

} // class ReasonScan

} // namespace Reason
