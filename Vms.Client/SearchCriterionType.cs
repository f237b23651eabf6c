/*
 * Kinds of search criterion. Values are implicit, so String is 0 and UnsignedInteger is 7.
 */
using System;

namespace Vms.Client
{
    public enum SearchCriterionType
    {
        String,
        StringList,
        DateTime,
        ChannelResourceId,
        ChannelTitle,
        Image,
        Object,
        UnsignedInteger
    }

}
