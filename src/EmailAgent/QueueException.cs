/*
 * Queue error whose QueueError category callers test through m_nType.
 */
using System;

namespace Evneno.EmailAgent
{
	class QueueException : Exception
	{
		internal QueueError m_nType;

		internal QueueException(QueueError nType, string strMessage) : base(strMessage)
		{
			m_nType = nType;
		}
	}
}
