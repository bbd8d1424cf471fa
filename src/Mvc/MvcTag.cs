/*
 * Writes an element's closing tag to the view writer on disposal, so it can close a tag inside a
 * using block. The _disposed flag makes sure the closing tag is written at most once.
 */
#region Using

using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.IO;

#endregion

namespace FENVOZO.Mvc;

public class MvcTag : IDisposable
{
    private readonly TextWriter _writer;

    private readonly string _tagName;

    private bool _disposed;

    public MvcTag(ViewContext viewContext, string tagName)
    {
        ArgumentNullException.ThrowIfNull(viewContext);

        if (string.IsNullOrEmpty(tagName))
        {
            throw new ArgumentNullException(nameof(tagName));
        }

        _writer = viewContext.Writer;

        _tagName = tagName.Trim();

        // The name is trimmed and compared ignoring case, so " FORM " is also refused.
        if (_tagName.Equals("form", StringComparison.InvariantCultureIgnoreCase))
        {
            throw new ArgumentOutOfRangeException(nameof(tagName), "Use MvcForm for a form tag.");
        }
    }

    #region IDisposable Members

    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            _writer.Write("</" + _tagName + ">");
        }
    }

    #endregion
}
