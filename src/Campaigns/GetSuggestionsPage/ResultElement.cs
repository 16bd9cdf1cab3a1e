using System;
using Core.Contracts;
using MediatR;

namespace Campaign.Management.Campaigns.GetSuggestionsPage;

/// <summary>
/// Элемент результата
/// </summary>
/// <param name="Id">Id кампании</param>
/// <param name="Code">Код кампании</param>
/// <param name="Name">Название кампании</param>
public record ResultElement(Guid Id, string Code, string Name);
